-- Sample Jiwa database 1: three accounts in two classifications, three products, both kinds of
-- pricing rule, and a classification price for a product that IN_Main does not hold.
CREATE TABLE DB_Main (DebtorID TEXT, ClassificationID TEXT);
INSERT INTO DB_Main VALUES ('C001', 'RETAIL'), ('C002', 'RETAIL'), ('C003', 'TRADE');
CREATE TABLE IN_Main (InventoryID TEXT, DefaultPrice REAL);
INSERT INTO IN_Main VALUES ('P100', 20.0), ('P200', 50.0), ('P300', 8.5);
CREATE TABLE IN_DebtorPrice (RecID TEXT, InventoryID TEXT, DebtorID TEXT, Quantity REAL, Price REAL);
INSERT INTO IN_DebtorPrice VALUES ('DP1', 'P100', 'C001', 1, 18.5), ('DP2', 'P200', 'C003', 10, 45);
CREATE TABLE IN_DebtorClassPrice (RecID TEXT, InventoryID TEXT, ClassificationID TEXT, Quantity REAL, DiscountPercent REAL);
INSERT INTO IN_DebtorClassPrice VALUES ('CP1', 'P100', 'RETAIL', 1, 10), ('CP2', 'P300', 'TRADE', 5, 20), ('CP3', 'P999', 'TRADE', 1, 50);
