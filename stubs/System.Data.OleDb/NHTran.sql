-- The order-entry host's order database (NHTran.mdb), in SQLite form for the OleDb stand-in, with
-- the tables and columns that DOServer reads: sqlite3 NHTran.mdb < NHTran.sql
CREATE TABLE ord_cntl (pageno int, ref nvarchar(50), custcode nvarchar(50), status nvarchar(10), patient nvarchar(100));
CREATE TABLE ord_lens (pageno int, seqno int, lkihonabr nvarchar(20), rkihonabr nvarchar(20), lcoatabr nvarchar(20), rcoatabr nvarchar(20));
CREATE TABLE ManualCode (UnlockCode nvarchar(100));
