-- Capture tables of the hand-held terminal, read by EbpOpenLine (T-SQL).
CREATE TABLE Velrenia_StockInCapture (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    StorehouseId uniqueidentifier NOT NULL
);
CREATE TABLE Velrenia_StockInCaptureLine (
    Id uniqueidentifier NOT NULL PRIMARY KEY DEFAULT NEWID(),
    CaptureId uniqueidentifier NOT NULL,
    ItemId nvarchar(40) NOT NULL,
    TrackingNumber nvarchar(40) NULL,
    Quantity float NOT NULL,
    StorehouseId uniqueidentifier NULL,
    LocationId nvarchar(40) NULL,
    Cab nvarchar(40) NULL
);
CREATE TABLE Velrenia_StockOutCapture (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    StorehouseId uniqueidentifier NOT NULL
);
CREATE TABLE Velrenia_StockOutCaptureLine (
    Id uniqueidentifier NOT NULL PRIMARY KEY DEFAULT NEWID(),
    CaptureId uniqueidentifier NOT NULL,
    ItemId nvarchar(40) NOT NULL,
    TrackingNumber nvarchar(40) NULL,
    Quantity float NOT NULL,
    StorehouseId uniqueidentifier NULL,
    LocationId nvarchar(40) NULL,
    Cab nvarchar(40) NULL
);
CREATE TABLE Velrenia_StockDocumentCapture (
    CaptureId uniqueidentifier NOT NULL PRIMARY KEY DEFAULT NEWID(),
    Id uniqueidentifier NOT NULL,
    ItemId nvarchar(40) NOT NULL,
    TrackingNumber nvarchar(40) NULL,
    Quantity float NOT NULL,
    Cab nvarchar(40) NULL
);
CREATE TABLE Velrenia_SaleOrderCapture (
    Id uniqueidentifier NOT NULL PRIMARY KEY,
    CustomerId nvarchar(40) NOT NULL,
    Comment nvarchar(max) NULL,
    DeliveryDate datetime NULL
);
CREATE TABLE Velrenia_SaleOrderCaptureLine (
    Id uniqueidentifier NOT NULL PRIMARY KEY DEFAULT NEWID(),
    CaptureId uniqueidentifier NOT NULL,
    ItemId nvarchar(40) NOT NULL,
    Quantity float NOT NULL,
    Prix float NULL,
    Cab nvarchar(40) NULL
);
CREATE TABLE Velrenia_SaleDocumentCapture (
    CaptureId uniqueidentifier NOT NULL PRIMARY KEY DEFAULT NEWID(),
    Id uniqueidentifier NOT NULL,
    ItemId nvarchar(40) NOT NULL,
    TrackingNumber nvarchar(40) NULL,
    Quantity float NOT NULL,
    Cab nvarchar(40) NULL
);
CREATE TABLE Velrenia_PurchaseDocumentCapture (
    CaptureId uniqueidentifier NOT NULL PRIMARY KEY DEFAULT NEWID(),
    Id uniqueidentifier NOT NULL,
    ItemId nvarchar(40) NOT NULL,
    TrackingNumber nvarchar(40) NULL,
    Quantity float NOT NULL,
    Cab nvarchar(40) NULL
);
