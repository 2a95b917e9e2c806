-- BriviBex database (MariaDB dialect): the tables, functions and procedures that EscalationMail calls
-- through the SQL Server stand-in, and the rows it reads at start. Load into an empty database.

-- T-SQL functions that MariaDB lacks
CREATE FUNCTION getdate() RETURNS DATETIME RETURN NOW();
CREATE FUNCTION SCOPE_IDENTITY() RETURNS BIGINT RETURN LAST_INSERT_ID();

CREATE TABLE settings (
    id VARCHAR(50) PRIMARY KEY,
    name VARCHAR(500)
);

CREATE TABLE MailRuleMaster (
    Id INT PRIMARY KEY,
    Category VARCHAR(50) NOT NULL,
    Activity VARCHAR(50) NOT NULL,
    RuleLevel INT,
    RuleLagDays INT,
    ActionBy VARCHAR(200),
    EMailIds VARCHAR(500),
    CCEmailId VARCHAR(500),
    ToName VARCHAR(200)
);

CREATE TABLE MailRuleLog (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    DistributorId VARCHAR(20),
    ActionBy VARCHAR(50),
    InsertedDate DATETIME
);

CREATE TABLE Distributor (
    DistributorId INT PRIMARY KEY,
    ERPCode VARCHAR(50) NOT NULL,
    DistributorName VARCHAR(200) NOT NULL,
    DivisionName VARCHAR(100),
    EMailIds VARCHAR(500),
    CCEmailId VARCHAR(500),
    Mobile VARCHAR(20),
    TelegramChatId VARCHAR(50),
    LastImportDate DATETIME,
    LastInvoiceDate DATETIME
);

-- Mails of file uploads waiting for the mailer
CREATE TABLE TORVOLORMailerTableEntry (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    MailSubjet VARCHAR(500),
    MailBody TEXT,
    MailTo VARCHAR(500),
    MailCC VARCHAR(500),
    MailAttachmentsPath VARCHAR(1000),
    PendingFlag VARCHAR(5) NOT NULL DEFAULT 'True',
    InsertedDate DATETIME DEFAULT CURRENT_TIMESTAMP
);

-- WhatsApp messages waiting to be sent; Filename holds the file's content in base64, Path its name
CREATE TABLE TORVOLORWhatsAppTableEntry (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    MobileNumber VARCHAR(20) NOT NULL,
    TemplateName VARCHAR(100),
    TemplateType VARCHAR(50),
    ParameterValues VARCHAR(1000),
    Path VARCHAR(260),
    Filename LONGTEXT,
    SentOn DATETIME NULL
);

-- Items that a distributor sends; ProductCode stays NULL until the item is mapped to a product
CREATE TABLE DistributorItem (
    DistributorId INT NOT NULL,
    ItemCode VARCHAR(50) NOT NULL,
    ItemName VARCHAR(200),
    ProductCode VARCHAR(50),
    InsertedDate DATETIME DEFAULT CURRENT_TIMESTAMP,
    PRIMARY KEY (DistributorId, ItemCode)
);

-- Secondary sales that distributors report
CREATE TABLE DistributorSales (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    DistributorId INT NOT NULL,
    InvoiceNo VARCHAR(50),
    InvoiceDate DATE,
    ItemCode VARCHAR(50),
    ItemName VARCHAR(200),
    Quantity DECIMAL(18, 3),
    Amount DECIMAL(18, 2)
);

-- One row per validation mail; DistributorId padded to 15 digits; IsActive 'true' while no answer came
CREATE TABLE DistributorSalesValidationMailStatus (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    DistributorId VARCHAR(15) NOT NULL,
    IsActive VARCHAR(5),
    InsertedDate DATETIME,
    FrommailId VARCHAR(200),
    TomailId VARCHAR(500),
    CCMailID VARCHAR(500),
    MailSubject VARCHAR(500),
    mailAttachmentPath VARCHAR(1000),
    PendingRetryCount INT,
    SNSFromDate DATETIME,
    SNSToDate DATETIME,
    MailBody TEXT
);

CREATE TABLE ReminderMailDetails (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    ValidationMailMasterId INT NOT NULL,
    MailSentDateTime DATETIME,
    MailSubject VARCHAR(500),
    MailBody TEXT
);

-- Issues opened in the DNF tracker; IssueId, TrackerRemark and Summary come back from the tracker
CREATE TABLE DNFIssues (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    TicketNo VARCHAR(20),
    DistributorERPCode VARCHAR(50) NOT NULL,
    Division VARCHAR(100),
    Remark VARCHAR(500),
    RequestFrom VARCHAR(100),
    InsertDate DATETIME,
    IsActive VARCHAR(5),
    IssueId VARCHAR(50),
    TrackerRemark VARCHAR(500),
    Summary VARCHAR(1000)
);

-- Rows of the table-valued parameter of prUpdateDNFAndTracker (the SQL Server stand-in loads them)
CREATE TABLE TypeDNFTrackerDetails (
    TicketId VARCHAR(20),
    IssueId VARCHAR(50),
    Remark VARCHAR(500),
    Summary VARCHAR(1000)
);

DELIMITER //

-- A distributor is due for a rule when its last import is older than the rule's lag days.
-- DISTRIBUTOR rules mail the distributor; other rules mail the rule's recipients, one group per EMailIds and level.
CREATE PROCEDURE prDistributorEscalationMail(IN p_User VARCHAR(50))
BEGIN
    SELECT d.DistributorId, r.ActionBy,
           CASE WHEN r.ActionBy = 'DISTRIBUTOR' THEN d.EMailIds ELSE r.EMailIds END AS EMailIds,
           d.CCEmailId, r.RuleLevel, r.RuleLagDays, r.Id AS RuleId,
           CASE WHEN r.ActionBy = 'DISTRIBUTOR' THEN d.DistributorName ELSE r.ToName END AS ToName,
           d.LastImportDate, d.LastInvoiceDate
    FROM MailRuleMaster r
    JOIN Distributor d ON DATEDIFF(CURDATE(), d.LastImportDate) > r.RuleLagDays
    WHERE r.Category = 'DNF' AND r.Activity = 'MAIL'
    ORDER BY r.RuleLevel, EMailIds, d.DistributorId;
END //

-- p_DistributorIds is a quoted id list such as '5','6'
CREATE PROCEDURE prDistributorEscalationMailDetails(IN p_DistributorIds TEXT)
BEGIN
    SELECT d.ERPCode AS `ERP Code`, d.DistributorName AS Distributor, d.DivisionName AS Division,
           DATE_FORMAT(d.LastImportDate, '%d/%b/%Y') AS `Last Import`,
           DATE_FORMAT(d.LastInvoiceDate, '%d/%b/%Y') AS `Last Invoice`,
           DATEDIFF(CURDATE(), d.LastImportDate) AS `Lag Days`
    FROM Distributor d
    WHERE LOCATE(CONCAT('''', d.DistributorId, ''''), p_DistributorIds) > 0
    ORDER BY d.DistributorId;
END //

CREATE PROCEDURE prDistributorEscalationMail_DNU(IN p_User VARCHAR(50))
BEGIN
    SELECT d.DistributorName AS Distributor, d.ERPCode, d.DivisionName, r.RuleLagDays,
           DATEDIFF(CURDATE(), d.LastImportDate) AS LagDays, d.LastImportDate,
           CASE WHEN r.ActionBy = 'DISTRIBUTOR' THEN d.EMailIds ELSE r.EMailIds END AS EmailIds,
           r.RuleLevel, r.Id AS RuleId,
           CASE WHEN r.ActionBy = 'DISTRIBUTOR' THEN d.DistributorName ELSE r.ToName END AS ToName,
           d.LastInvoiceDate, d.DistributorId, r.ActionBy, d.CCEmailId
    FROM MailRuleMaster r
    JOIN Distributor d ON DATEDIFF(CURDATE(), d.LastImportDate) > r.RuleLagDays
    WHERE r.Category = 'DNU' AND r.Activity = 'MAIL'
    ORDER BY r.RuleLevel, EmailIds, d.DistributorId;
END //

CREATE PROCEDURE prDistributorFileUploadTriggerMails(IN p_User VARCHAR(50))
BEGIN
    SELECT Id, MailSubjet, MailBody, MailTo, MailCC, MailAttachmentsPath
    FROM TORVOLORMailerTableEntry
    WHERE PendingFlag = 'True'
    ORDER BY Id;
END //

-- p_Flag '0' lists the pending messages; '1' marks message p_Id sent
CREATE PROCEDURE PrGet_TORVOLORWhatsAppTableEntry(IN p_Flag VARCHAR(1), IN p_Id VARCHAR(20))
BEGIN
    IF p_Flag = '1' THEN
        UPDATE TORVOLORWhatsAppTableEntry SET SentOn = NOW() WHERE Id = p_Id;
    ELSE
        SELECT Id, MobileNumber, TemplateName, TemplateType, ParameterValues, Path, Filename, SentOn
        FROM TORVOLORWhatsAppTableEntry
        WHERE SentOn IS NULL
        ORDER BY Id;
    END IF;
END //

-- Distributors whose file upload is later than the lag days of the DNF rule of the activity (SMS or TELEGRAM);
-- a Telegram rule's ActionBy is its bot token
CREATE PROCEDURE prDistributorFileUploadAlert(IN p_User VARCHAR(50), IN p_Activity VARCHAR(20))
BEGIN
    SELECT d.DistributorId AS SMSID, d.DistributorId AS TelegramID, d.Mobile AS MOBILE,
           CONCAT('Dear ', d.DistributorName, ', your data has not been uploaded since ',
                  DATE_FORMAT(d.LastImportDate, '%d/%b/%Y'), '. Please upload it today.') AS MSG,
           r.ActionBy AS TOKENID, d.TelegramChatId AS CHATID
    FROM MailRuleMaster r
    JOIN Distributor d ON DATEDIFF(CURDATE(), d.LastImportDate) > r.RuleLagDays
    WHERE r.Category = 'DNF' AND r.Activity = p_Activity AND d.Mobile IS NOT NULL
      AND (p_Activity <> 'TELEGRAM' OR d.TelegramChatId IS NOT NULL)
    ORDER BY d.DistributorId;
END //

-- Items not mapped to a product for more than p_RuleLagDays days; the fourth column is the distributor,
-- the last three (left out of the sheet) the recipient
CREATE PROCEDURE prDistributorEscalationMail_UnmappedItem(IN p_User VARCHAR(50), IN p_RuleLagDays VARCHAR(10))
BEGIN
    SELECT d.ERPCode AS DistributorCode, i.ItemCode, i.ItemName, d.DistributorName AS Distributor,
           DATE_FORMAT(i.InsertedDate, '%d/%b/%Y') AS UnmappedSince, DATEDIFF(CURDATE(), i.InsertedDate) AS DaysUnmapped,
           d.EMailIds, d.CCEmailId, d.DistributorName AS ToName
    FROM DistributorItem i
    JOIN Distributor d ON d.DistributorId = i.DistributorId
    WHERE i.ProductCode IS NULL AND DATEDIFF(CURDATE(), i.InsertedDate) > CAST(p_RuleLagDays AS INT)
    ORDER BY d.EMailIds, d.ERPCode, i.ItemCode;
END //

-- The validation period is the previous calendar month. FIRST: distributors with sales in it and no
-- validation mail for it; REMINDER: validation mails still active, sent before today and not reminded today.
CREATE PROCEDURE prDistributorEscalationMail_Validation(IN p_User VARCHAR(50))
BEGIN
    DECLARE v_From DATE DEFAULT DATE_SUB(DATE_SUB(CURDATE(), INTERVAL DAYOFMONTH(CURDATE()) - 1 DAY), INTERVAL 1 MONTH);
    SELECT 'FIRST' AS MailStatus, d.DistributorId, d.ERPCode AS ErpCode, d.EMailIds AS emailids, d.CCEmailId,
           d.DistributorName AS ToName, NULL AS MailId, NULL AS MailSubject, NULL AS MailSentDate
    FROM Distributor d
    WHERE d.EMailIds IS NOT NULL
      AND EXISTS (SELECT 1 FROM DistributorSales s WHERE s.DistributorId = d.DistributorId
                  AND s.InvoiceDate BETWEEN v_From AND LAST_DAY(v_From))
      AND NOT EXISTS (SELECT 1 FROM DistributorSalesValidationMailStatus m
                      WHERE m.DistributorId = LPAD(d.DistributorId, 15, '0') AND DATE(m.SNSFromDate) = v_From)
    UNION ALL
    SELECT 'REMINDER', d.DistributorId, d.ERPCode, m.TomailId, m.CCMailID, d.DistributorName, m.Id, m.MailSubject,
           DATE_FORMAT(m.InsertedDate, '%d/%b/%Y')
    FROM DistributorSalesValidationMailStatus m
    JOIN Distributor d ON LPAD(d.DistributorId, 15, '0') = m.DistributorId
    WHERE m.IsActive = 'true' AND DATE(m.InsertedDate) < CURDATE()
      AND NOT EXISTS (SELECT 1 FROM ReminderMailDetails r WHERE r.ValidationMailMasterId = m.Id AND DATE(r.MailSentDateTime) = CURDATE());
END //

-- Two result sets: the validation period, then the distributor's sales rows in it
CREATE PROCEDURE prDistributorSnSValidationMails(IN p_DistributorId VARCHAR(15))
BEGIN
    DECLARE v_From DATE DEFAULT DATE_SUB(DATE_SUB(CURDATE(), INTERVAL DAYOFMONTH(CURDATE()) - 1 DAY), INTERVAL 1 MONTH);
    SELECT v_From AS SNSFromDate, LAST_DAY(v_From) AS SNSToDate;
    SELECT InvoiceNo, DATE_FORMAT(InvoiceDate, '%d/%b/%Y') AS InvoiceDate, ItemCode, ItemName, Quantity, Amount
    FROM DistributorSales
    WHERE DistributorId = CAST(p_DistributorId AS INT) AND InvoiceDate BETWEEN v_From AND LAST_DAY(v_From)
    ORDER BY InvoiceDate, InvoiceNo, ItemCode;
END //

-- Opens a DNF issue for each distributor past the lag days of the DNF API rule that has no active one,
-- and returns the issues it opened
CREATE PROCEDURE prDistributorEscalationMail_API(IN p_User VARCHAR(50))
BEGIN
    DECLARE v_LastId INT DEFAULT (SELECT COALESCE(MAX(Id), 0) FROM DNFIssues);
    INSERT INTO DNFIssues (DistributorERPCode, Division, Remark, RequestFrom, InsertDate, IsActive)
    SELECT d.ERPCode, d.DivisionName, CONCAT('No data received since ', DATE_FORMAT(d.LastImportDate, '%d/%b/%Y')), 'EscalationMail', NOW(), 'true'
    FROM Distributor d
    JOIN MailRuleMaster r ON r.Category = 'DNF' AND r.Activity = 'API'
    WHERE DATEDIFF(CURDATE(), d.LastImportDate) > r.RuleLagDays
      AND NOT EXISTS (SELECT 1 FROM DNFIssues i WHERE i.DistributorERPCode = d.ERPCode AND i.IsActive = 'true');
    UPDATE DNFIssues SET TicketNo = CONCAT('DNF', LPAD(Id, 6, '0')) WHERE Id > v_LastId;
    SELECT DistributorERPCode, TicketNo, Division, Remark, RequestFrom FROM DNFIssues WHERE Id > v_LastId ORDER BY Id;
END //

-- Takes the tracker's answer (rows of TypeDNFTrackerDetails) into DNFIssues by ticket
CREATE PROCEDURE prUpdateDNFAndTracker()
BEGIN
    UPDATE DNFIssues i JOIN TypeDNFTrackerDetails t ON t.TicketId = i.TicketNo
    SET i.IssueId = t.IssueId, i.TrackerRemark = t.Remark, i.Summary = t.Summary;
END //

DELIMITER ;

-- Folders are relative to the checkout root, where run.sh starts the program
INSERT INTO settings (id, name) VALUES
    ('SAPLMAILERPATH', 'Mailer/'),
    ('MailBodyFormatPath', 'MailBodyFormat'),
    ('MAILFROM', 'escalation@brivibex.example'),
    ('MailUploadedData', 'MailUploadedData/'),
    ('COMPANYALIAS', 'BRIVIBEX'),
    ('IMPORTPATH', 'Import/');

INSERT INTO MailRuleMaster (Id, Category, Activity, RuleLevel, RuleLagDays, ActionBy, EMailIds, CCEmailId, ToName) VALUES
    (1, 'DNF', 'MAIL', 1, 2, 'DISTRIBUTOR', NULL, NULL, NULL),
    (2, 'DNF', 'MAIL', 2, 5, 'MANUFACTURER', 'sales.manager@brivibex.example', NULL, 'Sales Manager'),
    (3, 'DNU', 'MAIL', 1, 3, 'DISTRIBUTOR', NULL, NULL, NULL),
    (4, 'FileUpload', 'MAIL', NULL, NULL, NULL, NULL, NULL, NULL),
    (5, 'UnmappedItem', 'MAIL', 1, 7, 'DISTRIBUTOR', NULL, NULL, NULL),
    (6, 'SALESVALIDATION', 'MAIL', 1, NULL, 'DISTRIBUTOR', NULL, NULL, NULL),
    (7, 'DNF', 'API', 1, 5, 'http://127.0.0.1:5080/api/DNF/', NULL, NULL, NULL),
    (8, 'DNF', 'SMS', 1, 2, 'DISTRIBUTOR', NULL, NULL, NULL),
    (9, 'DNF', 'TELEGRAM', 1, 2, '123456:BriviBexBotToken', NULL, NULL, NULL);
