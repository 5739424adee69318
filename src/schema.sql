create table IEDP_Users (ID integer primary key, UserName varchar(50) not null unique, password varchar(100), salt varchar(50), login char(1));
create table IEDP_Roles (ID integer primary key, RoleName varchar(50));
create table IEDP_UserRole (UserID int, RoleID int);
create table iedp_modules (modulecode varchar(20) primary key, modulename varchar(50), CataGuid varchar(50), isdispinnavbar int, shortcutformenuitem varchar(50), parentcode varchar(20), islastlevel int, TaxType char(1), redenorder int);
create table iedp_rolemodule (RoleID int, modulecode varchar(20));
