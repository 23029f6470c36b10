CREATE TABLE PrintTable
(
    RecordNumber INT,
    PrintTime NVARCHAR(19),
    UserName NVARCHAR(100),
    DocumentName NVARCHAR(260),
    Pages INT,
    SizeBytes BIGINT,
    Printer NVARCHAR(260)
);
