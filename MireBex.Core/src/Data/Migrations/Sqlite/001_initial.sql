-- SQLite schema, version 1. Tables in foreign-key order (DataTransfer copies in creation order).
CREATE TABLE IF NOT EXISTS settings (
    SettingKey TEXT NOT NULL PRIMARY KEY, SettingValue TEXT
);
CREATE TABLE IF NOT EXISTS users (
    Id TEXT NOT NULL PRIMARY KEY, Username TEXT NOT NULL COLLATE NOCASE, PasswordHash TEXT,
    PinHash TEXT, DisplayName TEXT, Role INTEGER NOT NULL DEFAULT 0,
    Active BOOLEAN NOT NULL DEFAULT 1, CreatedAt DATETIME NOT NULL, LastLoginAt DATETIME
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_users_username ON users (Username);
CREATE TABLE IF NOT EXISTS categories (
    Id TEXT NOT NULL PRIMARY KEY, Name TEXT NOT NULL, Color TEXT,
    SortOrder INTEGER NOT NULL DEFAULT 0, MinAge INTEGER NOT NULL DEFAULT 0,
    Active BOOLEAN NOT NULL DEFAULT 1, CreatedAt DATETIME NOT NULL
);
CREATE TABLE IF NOT EXISTS products (
    Id TEXT NOT NULL PRIMARY KEY, Name TEXT NOT NULL, Code TEXT, Barcode TEXT,
    CategoryId TEXT REFERENCES categories (Id) ON DELETE SET NULL,
    Price DECIMAL(18,4) NOT NULL DEFAULT 0, CostPrice DECIMAL(18,4) NOT NULL DEFAULT 0, Unit TEXT,
    Stock DECIMAL(18,4) NOT NULL DEFAULT 0, TrackInventory BOOLEAN NOT NULL DEFAULT 1,
    TaxExempt BOOLEAN NOT NULL DEFAULT 0, TaxRateIds TEXT, MinAge INTEGER NOT NULL DEFAULT 0,
    Favorite BOOLEAN NOT NULL DEFAULT 0, SoldByWeight BOOLEAN NOT NULL DEFAULT 0,
    DepositAmount DECIMAL(18,4) NOT NULL DEFAULT 0, ImagePath TEXT,
    Active BOOLEAN NOT NULL DEFAULT 1, Description TEXT,
    SaleCount DECIMAL(18,4) NOT NULL DEFAULT 0, CreatedAt DATETIME NOT NULL,
    UpdatedAt DATETIME NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_products_barcode ON products (Barcode);
CREATE INDEX IF NOT EXISTS ix_products_code ON products (Code);
CREATE INDEX IF NOT EXISTS ix_products_category ON products (CategoryId);
CREATE INDEX IF NOT EXISTS ix_products_name ON products (Name);
CREATE TABLE IF NOT EXISTS members (
    Id TEXT NOT NULL PRIMARY KEY, Code TEXT, FirstName TEXT NOT NULL, LastName TEXT, Phone TEXT,
    Email TEXT, Birthday DATETIME, Address TEXT, Points DECIMAL(18,4) NOT NULL DEFAULT 0,
    TotalSpent DECIMAL(18,4) NOT NULL DEFAULT 0, Level TEXT, Notes TEXT,
    CreatedAt DATETIME NOT NULL, UpdatedAt DATETIME NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_members_code ON members (Code);
CREATE INDEX IF NOT EXISTS ix_members_phone ON members (Phone);
CREATE TABLE IF NOT EXISTS promotions (
    Id TEXT NOT NULL PRIMARY KEY, Name TEXT NOT NULL, Kind TEXT NOT NULL,
    Active BOOLEAN NOT NULL DEFAULT 1, StartDate DATETIME, EndDate DATETIME,
    AppliesToAll BOOLEAN NOT NULL DEFAULT 0, CategoryIds TEXT, ProductIds TEXT,
    Quantity INTEGER NOT NULL DEFAULT 0, Value DECIMAL(18,4) NOT NULL DEFAULT 0,
    MinAmount DECIMAL(18,4) NOT NULL DEFAULT 0, SortOrder INTEGER NOT NULL DEFAULT 0,
    CreatedAt DATETIME NOT NULL
);
CREATE TABLE IF NOT EXISTS shifts (
    Id TEXT NOT NULL PRIMARY KEY, TerminalId TEXT NOT NULL, TerminalName TEXT,
    OpenedAt DATETIME NOT NULL, OpenedById TEXT, OpenedByName TEXT,
    OpeningFloat DECIMAL(18,4) NOT NULL DEFAULT 0, ClosedAt DATETIME, ClosedById TEXT,
    ClosedByName TEXT, ExpectedCash DECIMAL(18,4) NOT NULL DEFAULT 0,
    CountedCash DECIMAL(18,4) NOT NULL DEFAULT 0, Notes TEXT
);
CREATE INDEX IF NOT EXISTS ix_shifts_terminal ON shifts (TerminalId, ClosedAt);
CREATE INDEX IF NOT EXISTS ix_shifts_opened ON shifts (OpenedAt);
CREATE TABLE IF NOT EXISTS cash_movements (
    Id TEXT NOT NULL PRIMARY KEY, ShiftId TEXT NOT NULL REFERENCES shifts (Id) ON DELETE CASCADE,
    Kind TEXT NOT NULL, Amount DECIMAL(18,4) NOT NULL DEFAULT 0, Reason TEXT, OperatorId TEXT,
    OperatorName TEXT, CreatedAt DATETIME NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_cash_movements_shift ON cash_movements (ShiftId, CreatedAt);
CREATE TABLE IF NOT EXISTS sales (
    Id TEXT NOT NULL PRIMARY KEY, Kind TEXT NOT NULL DEFAULT 'sale',
    Status TEXT NOT NULL DEFAULT 'completed', OrderNumber TEXT NOT NULL,
    CreatedAt DATETIME NOT NULL, Subtotal DECIMAL(18,4) NOT NULL DEFAULT 0,
    DiscountAmount DECIMAL(18,4) NOT NULL DEFAULT 0, TaxAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    TotalAmount DECIMAL(18,4) NOT NULL DEFAULT 0, PaidAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    ChangeAmount DECIMAL(18,4) NOT NULL DEFAULT 0, TaxIncluded BOOLEAN NOT NULL DEFAULT 0,
    MemberId TEXT, MemberName TEXT, OperatorId TEXT, OperatorName TEXT, OriginalSaleId TEXT,
    RoundingAmount DECIMAL(18,4) NOT NULL DEFAULT 0, ShiftId TEXT, TerminalId TEXT,
    PromotionAmount DECIMAL(18,4) NOT NULL DEFAULT 0, Notes TEXT
);
CREATE INDEX IF NOT EXISTS ix_sales_order ON sales (OrderNumber);
CREATE INDEX IF NOT EXISTS ix_sales_created ON sales (CreatedAt);
CREATE INDEX IF NOT EXISTS ix_sales_terminal ON sales (TerminalId, CreatedAt);
CREATE INDEX IF NOT EXISTS ix_sales_shift ON sales (ShiftId, CreatedAt);
CREATE INDEX IF NOT EXISTS ix_sales_original ON sales (OriginalSaleId);
CREATE INDEX IF NOT EXISTS ix_sales_member ON sales (MemberId);
CREATE TABLE IF NOT EXISTS sale_items (
    Id TEXT NOT NULL PRIMARY KEY, SaleId TEXT NOT NULL REFERENCES sales (Id) ON DELETE CASCADE,
    ProductId TEXT, ProductName TEXT, Barcode TEXT, CategoryId TEXT, CategoryName TEXT,
    Quantity DECIMAL(18,4) NOT NULL DEFAULT 0, UnitPrice DECIMAL(18,4) NOT NULL DEFAULT 0,
    DiscountAmount DECIMAL(18,4) NOT NULL DEFAULT 0, LineTotal DECIMAL(18,4) NOT NULL DEFAULT 0,
    TaxAmount DECIMAL(18,4) NOT NULL DEFAULT 0, CostPrice DECIMAL(18,4) NOT NULL DEFAULT 0,
    TaxExempt BOOLEAN NOT NULL DEFAULT 0, TaxCodes TEXT, IsDeposit BOOLEAN NOT NULL DEFAULT 0,
    IsManual BOOLEAN NOT NULL DEFAULT 0, Note TEXT,
    RefundedQuantity DECIMAL(18,4) NOT NULL DEFAULT 0, LineNo INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_sale_items_sale ON sale_items (SaleId, LineNo);
CREATE INDEX IF NOT EXISTS ix_sale_items_product ON sale_items (ProductId);
CREATE TABLE IF NOT EXISTS sale_taxes (
    Id TEXT NOT NULL PRIMARY KEY, SaleId TEXT NOT NULL REFERENCES sales (Id) ON DELETE CASCADE,
    Code TEXT, Name TEXT, Rate DECIMAL(9,4) NOT NULL DEFAULT 0,
    Base DECIMAL(18,4) NOT NULL DEFAULT 0, Amount DECIMAL(18,4) NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_sale_taxes_sale ON sale_taxes (SaleId);
CREATE TABLE IF NOT EXISTS sale_payments (
    Id TEXT NOT NULL PRIMARY KEY, SaleId TEXT NOT NULL REFERENCES sales (Id) ON DELETE CASCADE,
    Method TEXT NOT NULL, Amount DECIMAL(18,4) NOT NULL DEFAULT 0, Reference TEXT, Currency TEXT,
    ForeignAmount DECIMAL(18,4), ExchangeRate DECIMAL(18,8)
);
CREATE INDEX IF NOT EXISTS ix_sale_payments_sale ON sale_payments (SaleId);
CREATE TABLE IF NOT EXISTS sale_promotions (
    Id TEXT NOT NULL PRIMARY KEY, SaleId TEXT NOT NULL REFERENCES sales (Id) ON DELETE CASCADE,
    PromotionId TEXT, Name TEXT, Amount DECIMAL(18,4) NOT NULL DEFAULT 0,
    LineNo INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_sale_promotions_sale ON sale_promotions (SaleId, LineNo);
CREATE TABLE IF NOT EXISTS inventory_logs (
    Id TEXT NOT NULL PRIMARY KEY, ProductId TEXT, ProductName TEXT,
    Quantity DECIMAL(18,4) NOT NULL DEFAULT 0, PreviousStock DECIMAL(18,4) NOT NULL DEFAULT 0,
    CurrentStock DECIMAL(18,4) NOT NULL DEFAULT 0, Source TEXT, Notes TEXT, SaleId TEXT,
    OperatorId TEXT, OperatorName TEXT, CreatedAt DATETIME NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_inventory_logs_created ON inventory_logs (CreatedAt);
CREATE INDEX IF NOT EXISTS ix_inventory_logs_product ON inventory_logs (ProductId, CreatedAt);
CREATE TABLE IF NOT EXISTS held_orders (
    Id TEXT NOT NULL PRIMARY KEY, CartJson TEXT NOT NULL, Total DECIMAL(18,4) NOT NULL DEFAULT 0,
    ItemCount DECIMAL(18,4) NOT NULL DEFAULT 0, OperatorName TEXT, CreatedAt DATETIME NOT NULL
);
CREATE TABLE IF NOT EXISTS void_logs (
    Id TEXT NOT NULL PRIMARY KEY, Kind TEXT NOT NULL, ProductId TEXT, ProductName TEXT,
    Quantity DECIMAL(18,4) NOT NULL DEFAULT 0, UnitPrice DECIMAL(18,4) NOT NULL DEFAULT 0,
    Amount DECIMAL(18,4) NOT NULL DEFAULT 0, OperatorId TEXT, OperatorName TEXT, ShiftId TEXT,
    TerminalId TEXT, TerminalName TEXT, CreatedAt DATETIME NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_void_logs_created ON void_logs (CreatedAt);
CREATE INDEX IF NOT EXISTS ix_void_logs_shift ON void_logs (ShiftId);
CREATE TABLE IF NOT EXISTS sequences (
    Name TEXT NOT NULL PRIMARY KEY, CurrentValue INTEGER NOT NULL DEFAULT 0
);
