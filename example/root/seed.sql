-- Test codes of the example's sample root (run after stubs/schema.sql).
INSERT IGNORE INTO testdb.testspec (id, TestCode, Type, Lower, Upper, Description, Description_CN) VALUES
    (3, 'TSDEV1003', 'string', 0, 0, 'Tester result data', '测试结果数据'),
    (11, 'TSEPC0001', 'double', 99, 101, 'Inlet pressure', '进样口压力'),
    (12, 'TSEPC0002', 'double', 49, 51, 'Detector pressure', '检测器压力');
