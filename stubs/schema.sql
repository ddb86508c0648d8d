-- Schema of the test database (testdb) and the print database (printdb) that the workstation's
-- clients (stubs/DBCommon.cs, stubs/UniPrinter.cs) use, with the test codes the plug-in names.
CREATE DATABASE IF NOT EXISTS testdb CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS printdb CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS testdb.testspec (
    id INT AUTO_INCREMENT PRIMARY KEY,
    TestCode VARCHAR(32) NOT NULL UNIQUE,
    Type VARCHAR(16) NOT NULL DEFAULT 'string',
    Lower DOUBLE NOT NULL DEFAULT 0,
    Upper DOUBLE NOT NULL DEFAULT 0,
    Description VARCHAR(128) NOT NULL DEFAULT '',
    Description_CN VARCHAR(128) NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS testdb.testdata (
    id INT AUTO_INCREMENT PRIMARY KEY,
    ModuleSN VARCHAR(64) NOT NULL,
    TestCodeID INT NOT NULL,
    TestID INT NOT NULL,
    Result TEXT NOT NULL,
    PassFail VARCHAR(4) NOT NULL,
    ValidFlag VARCHAR(4) NOT NULL,
    Comments TEXT NOT NULL,
    ImportedDate DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
    INDEX (ModuleSN, TestCodeID)
);

CREATE TABLE IF NOT EXISTS printdb.printtask (
    id INT AUTO_INCREMENT PRIMARY KEY,
    status VARCHAR(32) NOT NULL,
    printerID INT NOT NULL,
    office VARCHAR(32) NOT NULL,
    printFile VARCHAR(255) NOT NULL,
    quantity INT NOT NULL,
    owner_id VARCHAR(64) NOT NULL,
    printuser VARCHAR(64) NOT NULL,
    comments TEXT NOT NULL,
    created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS printdb.printinfo (
    id INT AUTO_INCREMENT PRIMARY KEY,
    TaskId INT NOT NULL,
    ParamName VARCHAR(128) NOT NULL,
    ParamValue TEXT NOT NULL,
    cell VARCHAR(32) NOT NULL
);

INSERT IGNORE INTO testdb.testspec (id, TestCode, Type, Lower, Upper, Description, Description_CN) VALUES
    (1, 'TSDEV1000', 'string', 0, 0, 'Tester run message', '测试运行信息'),
    (2, 'TSP510032', 'string', 0, 0, 'Test record', '测试记录');
