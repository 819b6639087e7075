-- Sample Jiwa database 2: its RETAIL classification shares a name with database 1's.
CREATE TABLE DB_Main (DebtorID TEXT, ClassificationID TEXT);
INSERT INTO DB_Main VALUES ('D201', 'RETAIL'), ('D202', 'WHOLESALE');
CREATE TABLE IN_Main (InventoryID TEXT, DefaultPrice REAL);
INSERT INTO IN_Main VALUES ('P100', 22.0), ('P400', 100.0);
CREATE TABLE IN_DebtorPrice (RecID TEXT, InventoryID TEXT, DebtorID TEXT, Quantity REAL, Price REAL);
INSERT INTO IN_DebtorPrice VALUES ('DP21', 'P400', 'D202', 1, 90);
CREATE TABLE IN_DebtorClassPrice (RecID TEXT, InventoryID TEXT, ClassificationID TEXT, Quantity REAL, DiscountPercent REAL);
INSERT INTO IN_DebtorClassPrice VALUES ('CP21', 'P100', 'RETAIL', 1, 25);
