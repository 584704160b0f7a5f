-- The usage monitoring database (SystemAudit): sqlite3 Monitoring.sqlite < Monitoring.sql
CREATE TABLE Audit (id INTEGER PRIMARY KEY, hostId TEXT, transactionType TEXT, userId TEXT, companyId TEXT, timestamp TEXT);
CREATE TABLE ReportDetail (auditId INTEGER, reportId TEXT, reportType TEXT);
CREATE TABLE ExecutionDetail (auditId INTEGER, transactionId TEXT, transactionType TEXT, timestamp TEXT);
