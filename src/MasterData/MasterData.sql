-- Master-data catalogue tables ("QUADATO.PartsManagement", build 137): the tbl* tables with the columns the provider reads and writes. Sent as one batch.
CREATE TABLE [tblOption] ([name] nvarchar(50) NOT NULL PRIMARY KEY, [value] nvarchar(255) NULL);
INSERT INTO [tblOption] ([name], [value]) VALUES (N'type', N'QUADATO.PartsManagement');
INSERT INTO [tblOption] ([name], [value]) VALUES (N'build', N'137');
INSERT INTO [tblOption] ([name], [value]) VALUES (N'minorbuild', N'0');
INSERT INTO [tblOption] ([name], [value]) VALUES (N'currency1', N'EUR');
INSERT INTO [tblOption] ([name], [value]) VALUES (N'currency2', N'USD');
INSERT INTO [tblOption] ([name], [value]) VALUES (N'currencyfactor', N'1');
CREATE TABLE [tblPart] ([id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [producttopgroup] smallint NULL, [productgroup] smallint NULL, [productsubgroup] smallint NULL, [class] smallint NULL,
  [partnr] nvarchar(100) NOT NULL, [manufacturer] nvarchar(30) NULL, [typenr] nvarchar(100) NULL, [supplier] nvarchar(30) NULL, [ordernr] nvarchar(100) NULL, [note] nvarchar(max) NULL, [erpnr] nvarchar(50) NULL,
  [create] nvarchar(40) NULL, [createuser] nvarchar(30) NULL, [createdate] datetime NULL, [lastchange] nvarchar(40) NULL, [lastchangeuser] nvarchar(30) NULL, [lastchangedate] datetime NULL,
  [packagingquantity] float NULL, [purchaseprice1] decimal(18,4) NULL, [weight] nvarchar(40) NULL, [terminal] nvarchar(50) NULL, [terminaloffsetx] real NULL, [terminaloffsety] real NULL,
  [discontinued] bit NULL, [craftelectro] bit NULL, [depth] float NULL, [height] float NULL, [width] float NULL, [graphicmacro] nvarchar(255) NULL,
  [externalDocument1] nvarchar(255) NULL, [externalDocument2] nvarchar(255) NULL, [externalDocument3] nvarchar(255) NULL);
CREATE TABLE [tblVariant] ([id] int NOT NULL, [variant] nvarchar(50) NOT NULL, [cableweight] nvarchar(40) NULL, [bendingradius] nvarchar(40) NULL, [outerdiameter] nvarchar(40) NULL,
  [voltage] nvarchar(40) NULL, [wirecrosssection] nvarchar(40) NULL, [wirecrosssectionunit] smallint NULL, PRIMARY KEY ([id], [variant]));
CREATE TABLE [tblFunctionTemplate] ([id] int NOT NULL, [pos] smallint NOT NULL, [variant] nvarchar(50) NOT NULL, [connectionDesignation] nvarchar(max) NULL, [functiondefcategory] smallint NULL,
  [functiondefid] smallint NULL, [functiondefgroup] smallint NULL, [characteristics] nvarchar(50) NULL, [idx1] nvarchar(50) NULL, [terminalNr] nvarchar(50) NULL, [hpdlink] smallint NULL);
CREATE TABLE [tblAccessoryList] ([id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [name] nvarchar(100) NOT NULL, [class] smallint NULL, [description] nvarchar(max) NULL,
  [create] nvarchar(40) NULL, [createuser] nvarchar(30) NULL, [createdate] datetime NULL, [lastchange] nvarchar(40) NULL, [lastchangeuser] nvarchar(30) NULL, [lastchangedate] datetime NULL);
CREATE TABLE [tblAccessoryListPosition] ([_uniqueid] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [id] int NOT NULL, [pos] smallint NULL, [partnr] nvarchar(100) NULL, [variant] nvarchar(50) NULL, [placement] nvarchar(100) NULL);
CREATE TABLE [tblAccessoryPosition] ([id] int NOT NULL, [pos] smallint NULL, [variant] nvarchar(50) NULL, [partnr] nvarchar(100) NULL, [necessary] bit NULL, [parttype] smallint NULL, [placement] nvarchar(100) NULL);
CREATE TABLE [tblAddress] ([id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [shortname] nvarchar(30) NULL, [longname] nvarchar(50) NULL, [class] smallint NULL);
CREATE TABLE [tblAssembly] ([id] int NOT NULL, [pos] smallint NULL, [variant] nvarchar(50) NULL, [count] smallint NULL, [partnr] nvarchar(100) NULL, [parentvariant] nvarchar(50) NULL,
  [additionaltext] nvarchar(255) NULL, [posnr] nvarchar(50) NULL);
CREATE TABLE [tblAttribute] ([id] int NOT NULL, [pos] smallint NULL, [class] smallint NULL, [val] nvarchar(255) NULL);
CREATE TABLE [tblFreeProperty] ([id] int NOT NULL, [pos] smallint NULL, [description] nvarchar(255) NULL, [val] nvarchar(255) NULL, [unit] nvarchar(50) NULL);
CREATE TABLE [tblGrid] ([_uniqueid] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [id] int NOT NULL, [variant] nvarchar(50) NULL, [propertyid] int NULL, [propertyindex] int NULL,
  [str_val] nvarchar(255) NULL, [text_val] nvarchar(max) NULL);
CREATE TABLE [tblTerminal] ([id] int NOT NULL, [name] nvarchar(50) NULL, [additionallengthdefault] float NULL);
CREATE TABLE [tblTerminalPosition] ([id] int NOT NULL, [pos] smallint NULL, [name] nvarchar(50) NULL, [xpos] float NULL, [ypos] float NULL, [zpos] float NULL,
  [xdir] float NULL, [ydir] float NULL, [zdir] float NULL, [additionallength] float NULL, [level] smallint NULL, [targetinfo] smallint NULL, [direction] int NULL,
  [typeofterminal] int NULL, [terminalsize] nvarchar(50) NULL, [mincrosssection] float NULL, [maxcrosssection] float NULL, [maxwirecount] int NULL, [twinsleeve] bit NULL,
  [mincrosssectionawg] nvarchar(20) NULL, [maxcrosssectionawg] nvarchar(20) NULL, [screwdrives] nvarchar(50) NULL, [mintorque] float NULL, [maxtorque] float NULL,
  [strippinglength] float NULL, [plcbusinterface] nvarchar(100) NULL, [devicetag] nvarchar(100) NULL);
CREATE TABLE [tblAccessoryPlacement] ([id] int NOT NULL, [name] nvarchar(100) NULL);
CREATE TABLE [tblAccessoryPlacementPosition] ([id] int NOT NULL, [pos] smallint NULL, [name] nvarchar(100) NULL);
CREATE TABLE [tblBlockingSurfacePosition] ([id] int NOT NULL, [pos] smallint NULL);
CREATE TABLE [tblConstruction] ([id] int NOT NULL, [pos] smallint NULL);
CREATE TABLE [tblDoorPosition] ([id] int NOT NULL, [pos] smallint NULL);
CREATE TABLE [tblDrillingPosition] ([id] int NOT NULL, [pos] smallint NULL);
CREATE TABLE [tblLookup] ([id] int NOT NULL, [name] nvarchar(100) NULL, [val] nvarchar(255) NULL);
CREATE TABLE [tblMechanic] ([id] int NOT NULL, [variant] nvarchar(50) NULL);
CREATE TABLE [tblModule] ([id] int NOT NULL, [variant] nvarchar(50) NULL, [pos] smallint NULL);
CREATE TABLE [tblMountingPanelPosition] ([id] int NOT NULL, [variant] nvarchar(50) NULL, [pos] smallint NULL);
CREATE TABLE [tblPartConstructionPosition] ([id] int NOT NULL, [pos] smallint NULL);
CREATE TABLE [tblQueryPart] ([id] int NOT NULL, [partnr] nvarchar(100) NULL);
CREATE TABLE [tblQueryStatus] ([id] int NOT NULL, [status] smallint NULL);
CREATE TABLE [tblQueryText] ([id] int NOT NULL, [text] nvarchar(255) NULL);
CREATE TABLE [tblSafetyRelatedValuePosition] ([id] int NOT NULL, [pos] smallint NULL);
CREATE TABLE [tblSupportBarPosition] ([id] int NOT NULL, [pos] smallint NULL);
