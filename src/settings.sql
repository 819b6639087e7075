CREATE TABLE settings (
    WebServicePort INTEGER NOT NULL,
    WebServiceURL TEXT NOT NULL,
    WebServiceUser TEXT NOT NULL,
    WebServicePass TEXT NOT NULL,
    RequireAuthentication TEXT NOT NULL,
    WebServiceLogDateFormat TEXT NOT NULL,
    WebServiceJiwaURL TEXT NOT NULL,
    WebServiceJiwaUser TEXT NOT NULL,
    WebServiceJiwaPW TEXT NOT NULL,
    JiwaDB1Host TEXT NOT NULL,
    JiwaDB1SchemaName TEXT NOT NULL,
    JiwaDB1UserName TEXT NOT NULL,
    JiwaDB1UserPW TEXT NOT NULL,
    JiwaDB2Host TEXT NOT NULL,
    JiwaDB2SchemaName TEXT NOT NULL,
    JiwaDB2UserName TEXT NOT NULL,
    JiwaDB2UserPW TEXT NOT NULL
);
INSERT INTO settings VALUES (8081, 'http://localhost', 'admin', 'admin', 'N', 'dd/MM/yyyy HH:mm:ss', '', '', '', '', '', '', '', '', '', '', '');
