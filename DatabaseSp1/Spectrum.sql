-- The database file that DatabaseSp1.dbSqlCe opens (Spectrum.dat), in SQLite form for the
-- SQL Server Compact stand-in: sqlite3 Spectrum.dat < Spectrum.sql
-- Name and Description in Features, and Caption in GroupImages, are the columns that a content
-- file's DBFieldList names.
CREATE TABLE Groups (GroupID INTEGER PRIMARY KEY, GroupName nvarchar(100), GroupIcon image, GroupURL nvarchar(255), ExtraInfo1 nvarchar(255), ExtraInfo2 nvarchar(255));
CREATE TABLE Features (GroupID int, Name nvarchar(100), Description nvarchar(255), Icon image);
CREATE TABLE Images (ImageID INTEGER PRIMARY KEY, ImageDesc nvarchar(100));
CREATE TABLE GroupImages (GroupID int, ImageID int, Image image, imageDesc nvarchar(100), Caption nvarchar(255));
CREATE TABLE ManualCode (UnlockCode nvarchar(100));
