-- Stand-in for the host estimating program's own tables, which it creates and fills (only the
-- columns the plug-in reads), with one sample project: ProjId 1, rights for UserId 5.
Create Schema If Not Exists dbo;
Create Table P_GRUP (SATIRID int Primary Key, PROJEID int, PARENTID int, GRUPKODU varchar(20), GRUPADI varchar(200));
Create Table P_GRUPYETKI (PROJEID int, GRUPID int, USERID int, YETKILI int);
Create Table P_YM (SATIRID int Primary Key, PROJEID int, PARENTID int, POZID int, KITAPID int, POZNO varchar(30));
Create Table P_BFPOZ (PROJEID int, POZID int, KITAPID int, TANIMI varchar(500), BIRIMID int, FKURUM float);
Create Table D_BFPOZBIRIM (BIRIMID int Primary Key, BIRIM varchar(10));
Create Table DT_HYM2KHYM_KMPOZLIST (PROJEID int, HYMID int, KHYMID int, WPTYPE int);
-- Number of child groups of a group
Create Function dbo.FGF_PROJEGRUPCHILDCOUNT(int, int) Returns int Language sql
  As 'Select count(*)::int From P_GRUP Where PROJEID = $1 And PARENTID = $2';

Insert Into D_BFPOZBIRIM Values (1, 'm3'), (2, 'm2'), (3, 'kg');
Insert Into P_GRUP Values
  (10, 1, Null, '01', 'Structure'), (11, 1, 10, '01.1', 'Foundations'), (12, 1, 10, '01.2', 'Frame'),
  (20, 1, Null, '02', 'Finishes'), (21, 1, 20, '02.1', 'Plaster'),
  (30, 1, Null, '03', 'Site works'), (31, 1, 30, '03.1', 'Fencing');
-- UserId 5: Foundations and Plaster; Frame refused; Site works granted only as a parent group
Insert Into P_GRUPYETKI Values (1, 11, 5, 1), (1, 21, 5, 1), (1, 12, 5, 0), (1, 30, 5, 1), (1, 12, 6, 1);
Insert Into P_BFPOZ Values
  (1, 1, 1, 'Concrete C25', 1, 95.5), (1, 2, 1, 'Reinforcement', 3, 1.2),
  (1, 3, 1, 'Formwork', 2, 18), (1, 4, 1, 'Gypsum plaster', 2, 7.25), (1, 5, 1, 'Wire fence', 2, 12);
Insert Into P_YM Values
  (101, 1, 11, 1, 1, '15.150.1003'), (102, 1, 11, 2, 1, '23.014'), (103, 1, 12, 3, 1, '21.011'),
  (104, 1, 21, 4, 1, '27.581'), (105, 1, 31, 5, 1, '18.400');
