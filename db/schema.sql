-- Schema of the nvsite database for MariaDB 10.11: the site's tables and routines (the views are made by CreatView).

CREATE TABLE tbnewscolumn (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ParentID INT NOT NULL DEFAULT 0,
  Title VARCHAR(255) NOT NULL DEFAULT '',
  Enable BIT(1) NOT NULL DEFAULT b'1',
  OrderID INT NOT NULL DEFAULT 0
);

CREATE TABLE tbnews (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Title VARCHAR(255) NOT NULL DEFAULT '',
  SID VARCHAR(255) NOT NULL DEFAULT '',
  ColumnID INT NOT NULL DEFAULT 0,
  PageURL VARCHAR(255) NOT NULL DEFAULT '',
  URL VARCHAR(255) NOT NULL DEFAULT '',
  MPageURL VARCHAR(255) NOT NULL DEFAULT '',
  PhotoPath VARCHAR(255) NOT NULL DEFAULT '',
  PhotoName VARCHAR(255) NOT NULL DEFAULT '',
  MobilePath VARCHAR(255) NOT NULL DEFAULT '',
  Width INT NOT NULL DEFAULT 0,
  Height INT NOT NULL DEFAULT 0,
  ShortDesc VARCHAR(1000) NOT NULL DEFAULT '',
  OtherColumns VARCHAR(1000) NOT NULL DEFAULT '',
  Enable BIT(1) NOT NULL DEFAULT b'1',
  OrderID INT NOT NULL DEFAULT 0,
  InputTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  ShowTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE tbnvcontrols (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  mark VARCHAR(100) NOT NULL DEFAULT '',
  title VARCHAR(255) NOT NULL DEFAULT '',
  content TEXT,
  `sql` TEXT,
  TemplateType VARCHAR(10) NOT NULL DEFAULT '1',
  enable BIT(1) NOT NULL DEFAULT b'1',
  orderid INT NOT NULL DEFAULT 0,
  inputtime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE tbtree (
  id INT NOT NULL,
  parentid INT NOT NULL DEFAULT 0,
  level INT NOT NULL DEFAULT 0,
  sid VARCHAR(255) NOT NULL DEFAULT '',
  pre VARCHAR(50) NOT NULL DEFAULT '',
  pre2 VARCHAR(50) NOT NULL DEFAULT '',
  tbname VARCHAR(64) NOT NULL DEFAULT ''
);

CREATE TABLE tbUpdateRecord (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  UserName VARCHAR(100) NOT NULL DEFAULT '',
  CurVersion VARCHAR(50) NOT NULL DEFAULT '',
  UpdateVersion VARCHAR(50) NOT NULL DEFAULT '',
  Server VARCHAR(255) NOT NULL DEFAULT '',
  Xml TEXT,
  UpdateTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

DELIMITER //

CREATE FUNCTION getdate() RETURNS DATETIME
  RETURN NOW()
//

CREATE PROCEDURE PageView(IN tbname VARCHAR(255), IN SelectFields TEXT, IN SQLWhere TEXT, IN FieldOrder TEXT,
                          IN PageSize INT, IN PageCurrentIndex INT, OUT PageCount INT)
BEGIN
  DECLARE wherePart TEXT DEFAULT '';
  IF IFNULL(SQLWhere, '') <> '' THEN
    SET wherePart = CONCAT(' where ', SQLWhere);
  END IF;

  SET @pv_sql = CONCAT('select count(*) into @pv_count from ', tbname, wherePart);
  PREPARE pv_stmt FROM @pv_sql;
  EXECUTE pv_stmt;
  DEALLOCATE PREPARE pv_stmt;
  SET PageCount = @pv_count;

  SET @pv_sql = CONCAT('select ', SelectFields, ' from ', tbname, wherePart,
                       IF(IFNULL(FieldOrder, '') <> '', CONCAT(' order by ', FieldOrder), ''), ' limit ?, ?');
  SET @pv_offset = GREATEST(PageCurrentIndex - 1, 0) * GREATEST(PageSize, 0);
  SET @pv_size = GREATEST(PageSize, 0);
  PREPARE pv_stmt FROM @pv_sql;
  EXECUTE pv_stmt USING @pv_offset, @pv_size;
  DEALLOCATE PREPARE pv_stmt;
END
//

CREATE PROCEDURE CreatView(IN isCreat INT)
BEGIN
  IF isCreat = 0 THEN
    DROP VIEW IF EXISTS vw_news, vw_newscolumn;
  ELSE
    CREATE OR REPLACE VIEW vw_news AS
      SELECT n.*, c.Title AS ColumnName
      FROM tbnews n LEFT JOIN tbnewscolumn c ON c.ID = n.ColumnID;
    CREATE OR REPLACE VIEW vw_newscolumn AS
      SELECT c.*, t.sid AS SID, t.level AS Level, t.pre2 AS Pre2
      FROM tbnewscolumn c LEFT JOIN tbtree t ON t.id = c.ID AND t.tbname = 'tbnewscolumn';
  END IF;
END
//

CREATE PROCEDURE ModifyBitColumns()
BEGIN
  DECLARE done INT DEFAULT 0;
  DECLARE tableName, columnName VARCHAR(64);
  DECLARE nullable VARCHAR(3);
  DECLARE defaultValue TEXT;
  DECLARE bitColumns CURSOR FOR
    SELECT c.TABLE_NAME, c.COLUMN_NAME, c.IS_NULLABLE, c.COLUMN_DEFAULT
    FROM information_schema.columns c
    JOIN information_schema.tables t ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME
    WHERE c.TABLE_SCHEMA = DATABASE() AND t.TABLE_TYPE = 'BASE TABLE' AND c.DATA_TYPE = 'bit';
  DECLARE CONTINUE HANDLER FOR NOT FOUND SET done = 1;

  OPEN bitColumns;
  modify_loop: LOOP
    FETCH bitColumns INTO tableName, columnName, nullable, defaultValue;
    IF done THEN
      LEAVE modify_loop;
    END IF;
    SET @mb_sql = CONCAT('ALTER TABLE `', tableName, '` MODIFY `', columnName, '` TINYINT(1)',
                         IF(nullable = 'NO', ' NOT NULL', ' NULL'),
                         IF(defaultValue IS NULL, '', CONCAT(' DEFAULT ', defaultValue)));
    PREPARE mb_stmt FROM @mb_sql;
    EXECUTE mb_stmt;
    DEALLOCATE PREPARE mb_stmt;
  END LOOP;
  CLOSE bitColumns;
END
//

DELIMITER ;
