-- SQLite schema of the BRASALIXEntities model (EF6 table and column names) and of the
-- Identity stand-in's tables. start.sh and the tests create the database from it.

CREATE TABLE [ActionQueues] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [StoreID] uniqueidentifier NOT NULL,
  [Action] nvarchar COLLATE NOCASE
);

CREATE TABLE [Addresses] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [UserId] uniqueidentifier,
  [StoreId] uniqueidentifier,
  [Type] nvarchar COLLATE NOCASE,
  [Nickname] nvarchar COLLATE NOCASE,
  [NotActive] bit NOT NULL DEFAULT 0,
  [Street] nvarchar COLLATE NOCASE,
  [Street2] nvarchar COLLATE NOCASE,
  [SuiteApt] nvarchar COLLATE NOCASE,
  [RoomNumber] nvarchar COLLATE NOCASE,
  [Zip] nvarchar COLLATE NOCASE,
  [City] nvarchar COLLATE NOCASE,
  [State] nvarchar COLLATE NOCASE,
  [Country] nvarchar COLLATE NOCASE,
  [PrivateInst] nvarchar COLLATE NOCASE,
  [DriverInst] nvarchar COLLATE NOCASE,
  [Sector] nvarchar COLLATE NOCASE,
  [LastUpdatedOn] datetime NOT NULL,
  [IsDefaultAddress] bit NOT NULL DEFAULT 0
);

CREATE TABLE [AddressGeoDatas] (
  [AddressId] int NOT NULL,
  [Lat] float NOT NULL DEFAULT 0,
  [Lng] float NOT NULL DEFAULT 0,
  PRIMARY KEY ([AddressId])
);

CREATE TABLE [CacheAddressPhones] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [ChangeCount] int NOT NULL DEFAULT 0,
  [TimeStamp] datetime NOT NULL
);

CREATE TABLE [Campaigns] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE [Carts] (
  [Id] uniqueidentifier NOT NULL,
  [Data] nvarchar COLLATE NOCASE,
  PRIMARY KEY ([Id])
);

CREATE TABLE [CateringEvents] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [FranchiseId] uniqueidentifier NOT NULL
);

CREATE TABLE [CCLogs] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [StoreId] uniqueidentifier NOT NULL,
  [CustomerId] uniqueidentifier NOT NULL,
  [amount] decimal(18,2) NOT NULL DEFAULT 0,
  [token] nvarchar COLLATE NOCASE,
  [zip] nvarchar COLLATE NOCASE,
  [logdatetime] datetime NOT NULL,
  [responsedata] nvarchar COLLATE NOCASE,
  [GatewayResponse] nvarchar COLLATE NOCASE,
  [ApiRequest] nvarchar COLLATE NOCASE,
  [ApiResponse] nvarchar COLLATE NOCASE,
  [ApiRequestDateTime] datetime NOT NULL,
  [ApiResponseDateTime] datetime NOT NULL
);

CREATE TABLE [CheckItems] (
  [id] uniqueidentifier NOT NULL,
  [CheckId] integer NOT NULL,
  [ParentItemId] uniqueidentifier,
  [CouponItemId] uniqueidentifier,
  [CouponId] integer,
  [ProductPLU] int NOT NULL DEFAULT 0,
  [Quantity] int NOT NULL DEFAULT 0,
  [SoldPrice] decimal(18,2) NOT NULL DEFAULT 0,
  [TaxAmount] decimal(18,2) NOT NULL DEFAULT 0,
  [Tax1] bit NOT NULL DEFAULT 0,
  [Tax2] bit NOT NULL DEFAULT 0,
  [Tax3] bit NOT NULL DEFAULT 0,
  [Tax4] bit NOT NULL DEFAULT 0,
  [Modifier] nvarchar COLLATE NOCASE,
  PRIMARY KEY ([id])
);

CREATE TABLE [CheckMedias] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [InvoiceId] uniqueidentifier NOT NULL,
  [MediaId] int NOT NULL DEFAULT 0,
  [Amount] decimal(18,2) NOT NULL DEFAULT 0,
  [Gratuity] decimal(18,2) NOT NULL DEFAULT 0,
  [ServiceFee] decimal(18,2),
  [AcctLastFourDigit] nvarchar COLLATE NOCASE,
  [RecordNo] nvarchar COLLATE NOCASE,
  [MultiToken] nvarchar COLLATE NOCASE,
  [TranInfo] nvarchar COLLATE NOCASE,
  [TranLog] nvarchar COLLATE NOCASE,
  [Check_id] integer
);

CREATE TABLE [MediaTypes] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [Name] nvarchar COLLATE NOCASE
);

CREATE TABLE [Checks] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [NewId] integer,
  [StoreId] uniqueidentifier NOT NULL,
  [CustomerId] uniqueidentifier NOT NULL,
  [AgentId] uniqueidentifier,
  [AddressId] int,
  [PhoneId] int,
  [OrderTypeId] int NOT NULL DEFAULT 0,
  [CheckSourceId] int,
  [StatusId] int NOT NULL DEFAULT 0,
  [StartTime] datetime NOT NULL,
  [CloseTime] datetime,
  [CreatedOn] datetime,
  [NeededTime] datetime,
  [SalesDate] datetime,
  [RouteTime] datetime,
  [AdvancedMinutes] int,
  [DriverID] int,
  [ModifiedCount] int NOT NULL DEFAULT 0,
  [Amount] decimal(18,2),
  [PLUSubtotal] decimal(18,2),
  [IPAddress] nvarchar COLLATE NOCASE,
  [UserAgent] nvarchar COLLATE NOCASE,
  [TableNumber] nvarchar COLLATE NOCASE,
  [IsCurbSide] bit NOT NULL DEFAULT 0,
  [VehicleColor] nvarchar COLLATE NOCASE,
  [VehicleType] nvarchar COLLATE NOCASE,
  [PlaceOrder] nvarchar COLLATE NOCASE,
  [CCLog_id] int
);

CREATE TABLE [UserProfiles] (
  [id] uniqueidentifier NOT NULL,
  [FranchiseId] uniqueidentifier NOT NULL,
  [FirstName] nvarchar COLLATE NOCASE,
  [LastName] nvarchar COLLATE NOCASE,
  [Email] nvarchar COLLATE NOCASE,
  [EmailConfirmed] bit,
  [EmailValidated] bit NOT NULL DEFAULT 0,
  [PromotionOptIn] bit NOT NULL DEFAULT 0,
  [IsNewStore] bit NOT NULL DEFAULT 0,
  [OrderTypeId] int NOT NULL DEFAULT 0,
  [StoreDefault] uniqueidentifier,
  [AddressDefault] int,
  [PhoneDefault] int,
  PRIMARY KEY ([id])
);

CREATE TABLE [Phones] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [UserId] uniqueidentifier,
  [Type] nvarchar COLLATE NOCASE,
  [CountryCode] nvarchar COLLATE NOCASE,
  [AreaCode] nvarchar COLLATE NOCASE,
  [Number] nvarchar COLLATE NOCASE,
  [NotActive] bit NOT NULL DEFAULT 0,
  [LastUpdatedOn] datetime NOT NULL
);

CREATE TABLE [Stores] (
  [id] uniqueidentifier NOT NULL,
  [StoreNumber] nvarchar COLLATE NOCASE,
  [description] nvarchar COLLATE NOCASE,
  [PhoneNumber] nvarchar COLLATE NOCASE,
  [City] nvarchar COLLATE NOCASE,
  [State] nvarchar COLLATE NOCASE,
  [Tags] nvarchar COLLATE NOCASE,
  [FranchiseId] uniqueidentifier NOT NULL,
  [OwnerId] uniqueidentifier,
  [GroupMasterStoreID] uniqueidentifier,
  [TimeZone] int NOT NULL DEFAULT 0,
  [Active] bit NOT NULL DEFAULT 0,
  [OnlineActive] bit NOT NULL DEFAULT 0,
  [UseDigitale] bit NOT NULL DEFAULT 0,
  [SupervisorName] nvarchar COLLATE NOCASE,
  [ManagerName] nvarchar COLLATE NOCASE,
  [TeamSupportAPI] nvarchar COLLATE NOCASE,
  [TeamSupportOrgID] nvarchar COLLATE NOCASE,
  [LaborRules] nvarchar COLLATE NOCASE,
  [FV_RM_Email] nvarchar COLLATE NOCASE,
  [FV_DM_Email] nvarchar COLLATE NOCASE,
  [FV_History] nvarchar COLLATE NOCASE,
  [OrderCCEmails] nvarchar COLLATE NOCASE,
  [AlwaysSendOrderConfirmation] bit,
  [Payment_MerchantId] nvarchar COLLATE NOCASE,
  [Payment_Password] nvarchar COLLATE NOCASE,
  [OnlineCreditProcessorId] int,
  [OnlineGiftProcessorId] int,
  [OnlineCreditMerchantId] nvarchar COLLATE NOCASE,
  [OnlineGiftMerchantId] nvarchar COLLATE NOCASE,
  [OnlineCreditLogin] nvarchar COLLATE NOCASE,
  [OnlineGiftLogin] nvarchar COLLATE NOCASE,
  [RequireCVV] bit,
  [RequireZip] bit,
  [AllowAuthOnMismatch] bit NOT NULL DEFAULT 0,
  [CouponPauseTime] int NOT NULL DEFAULT 0,
  [CouponRotateSpeed] int NOT NULL DEFAULT 0,
  [PolldayStart] int NOT NULL DEFAULT 0,
  [PolldayEnd] int NOT NULL DEFAULT 0,
  [AllowDownload] bit NOT NULL DEFAULT 0,
  [PollSendCustomers] bit NOT NULL DEFAULT 0,
  [WarningEmailSent] bit NOT NULL DEFAULT 0,
  [AllowUploadOldCheck] bit NOT NULL DEFAULT 0,
  [AllowUploadCustomer] bit NOT NULL DEFAULT 0,
  [AllowPyriPath] bit NOT NULL DEFAULT 0,
  [LastConversionDate] datetime,
  [GoogleConversionTrackingId] int,
  [BoostCost] decimal(18,2) NOT NULL DEFAULT 0,
  [nofuturedays] nvarchar COLLATE NOCASE,
  [NickName] nvarchar COLLATE NOCASE,
  [ExternalUrl] nvarchar COLLATE NOCASE,
  [PaymentMethod] nvarchar COLLATE NOCASE,
  [ShowBillingAddress] nvarchar COLLATE NOCASE,
  [AcceptorID] nvarchar COLLATE NOCASE,
  [HeartLandPublicKey] nvarchar COLLATE NOCASE,
  [HeartLandPrivateKey] nvarchar COLLATE NOCASE,
  [ClearentPublicKey] nvarchar COLLATE NOCASE,
  [ClearentPrivateKey] nvarchar COLLATE NOCASE,
  [CCServiceFee] decimal(18,2) NOT NULL DEFAULT 0,
  [IsFlatFee] bit NOT NULL DEFAULT 0,
  [CheckStore] bit NOT NULL DEFAULT 0,
  [CurbSide] bit NOT NULL DEFAULT 0,
  [AddProdModPlu] bit NOT NULL DEFAULT 0,
  [ApplyTradePrice] bit NOT NULL DEFAULT 0,
  [ShowCalorie] bit NOT NULL DEFAULT 0,
  [MaxCoupons] int NOT NULL DEFAULT 0,
  [DuplicateOrderTimeout] int NOT NULL DEFAULT 0,
  [MultiTokenOffSetDays] int NOT NULL DEFAULT 0,
  [RedirectToParent] datetime,
  PRIMARY KEY ([id])
);

CREATE TABLE [Franchises] (
  [id] uniqueidentifier NOT NULL,
  [brandname] nvarchar COLLATE NOCASE,
  [Url] nvarchar COLLATE NOCASE,
  [Active] bit NOT NULL DEFAULT 0,
  [MasterStoreId] uniqueidentifier,
  PRIMARY KEY ([id])
);

CREATE TABLE [GoogleConversionTrackings] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE [PaymentProcessors] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [Name] nvarchar COLLATE NOCASE,
  [ProcessorTypeName] nvarchar COLLATE NOCASE,
  [OnlinePrimaryURL] nvarchar COLLATE NOCASE,
  [OnlineSecondaryURL] nvarchar COLLATE NOCASE,
  [IsHosted] bit NOT NULL DEFAULT 0
);

CREATE TABLE [StorePaymentProcessors] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [StoreId] uniqueidentifier NOT NULL,
  [OnlineProcessorId] int,
  [UserName] nvarchar COLLATE NOCASE,
  [Password] nvarchar COLLATE NOCASE,
  [IsActive] bit NOT NULL DEFAULT 0,
  [AdditionalData] nvarchar COLLATE NOCASE
);

CREATE TABLE [StoreOrderTypeHours] (
  [StoreId] uniqueidentifier NOT NULL,
  [OrderTypeId] int NOT NULL,
  [DeliveryProcessorId] int,
  [SunOpen] nvarchar COLLATE NOCASE,
  [SunClose] nvarchar COLLATE NOCASE,
  [SunOpenOffset] int,
  [SunCloseOffset] int,
  [MonOpen] nvarchar COLLATE NOCASE,
  [MonClose] nvarchar COLLATE NOCASE,
  [MonOpenOffset] int,
  [MonCloseOffset] int,
  [TueOpen] nvarchar COLLATE NOCASE,
  [TueClose] nvarchar COLLATE NOCASE,
  [TueOpenOffset] int,
  [TueCloseOffset] int,
  [WedOpen] nvarchar COLLATE NOCASE,
  [WedClose] nvarchar COLLATE NOCASE,
  [WedOpenOffset] int,
  [WedCloseOffset] int,
  [ThuOpen] nvarchar COLLATE NOCASE,
  [ThuClose] nvarchar COLLATE NOCASE,
  [ThuOpenOffset] int,
  [ThuCloseOffset] int,
  [FriOpen] nvarchar COLLATE NOCASE,
  [FriClose] nvarchar COLLATE NOCASE,
  [FriOpenOffset] int,
  [FriCloseOffset] int,
  [SatOpen] nvarchar COLLATE NOCASE,
  [SatClose] nvarchar COLLATE NOCASE,
  [SatOpenOffset] int,
  [SatCloseOffset] int,
  [FvOpen] nvarchar COLLATE NOCASE,
  [FvClose] nvarchar COLLATE NOCASE,
  [FvOffset] int,
  [AllowedMaxOrders] int NOT NULL DEFAULT 0,
  [ServiceTime] int,
  [ServiceTimeInMins] int NOT NULL DEFAULT 0,
  [MinOrder] decimal(18,2),
  [DeliveryCharge] decimal(18,2),
  [OnlineCashLimit] decimal(18,2),
  [OnlineCreditCardOnly] bit,
  [TaxRate] nvarchar COLLATE NOCASE,
  [DormeRenStore] bit NOT NULL DEFAULT 0,
  PRIMARY KEY ([StoreId], [OrderTypeId])
);

CREATE TABLE [DeliveryProcessors] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [Name] nvarchar COLLATE NOCASE,
  [BaseUrl] nvarchar COLLATE NOCASE,
  [ProcessorTypeName] nvarchar COLLATE NOCASE
);

CREATE TABLE [OrderTypes] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [Name] nvarchar COLLATE NOCASE,
  [LongName] nvarchar COLLATE NOCASE,
  [Sequence] int NOT NULL DEFAULT 0,
  [WebOnly] bit NOT NULL DEFAULT 0
);

CREATE TABLE [StoreSpecialHours] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [storeId] uniqueidentifier NOT NULL,
  [Date] datetime NOT NULL,
  [OrderTypeId] int NOT NULL DEFAULT 0,
  [Closed] bit NOT NULL DEFAULT 0,
  [OpenHour] nvarchar COLLATE NOCASE,
  [CloseHour] nvarchar COLLATE NOCASE,
  [ReasonId] int
);

CREATE TABLE [StoreSpecialHourReasons] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [Name] nvarchar COLLATE NOCASE
);

CREATE TABLE [StoreTables] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [StoreId] uniqueidentifier NOT NULL,
  [TableNumber] nvarchar COLLATE NOCASE,
  [ShortName] nvarchar COLLATE NOCASE
);

CREATE TABLE [MovieCheckItems] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [CheckItemId] uniqueidentifier NOT NULL,
  [CatalogId] nvarchar COLLATE NOCASE,
  [RentalPeriod] int NOT NULL DEFAULT 0,
  [CheckoutTime] datetime NOT NULL,
  [Price] decimal(18,2) NOT NULL DEFAULT 0,
  [Tax] decimal(18,3) NOT NULL DEFAULT 0,
  [ModifiedUser] uniqueidentifier NOT NULL,
  [Check_id] integer
);

CREATE TABLE [CheckSources] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE [CheckTimes] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE [ContactDatas] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE [CountryLookups] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE [CouponPluRanges] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE [DriverLocations] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [DriverId] uniqueidentifier NOT NULL,
  [Lat] float NOT NULL DEFAULT 0,
  [Lng] float NOT NULL DEFAULT 0
);

CREATE TABLE [Employees] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [UserId] uniqueidentifier NOT NULL,
  [PosNumber] nvarchar COLLATE NOCASE
);

CREATE TABLE [EventDates] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [EventID] int NOT NULL DEFAULT 0,
  [EventDate] datetime NOT NULL,
  [StartHour] datetime NOT NULL,
  [EndHour] datetime NOT NULL
);

CREATE TABLE [Events] (
  [ID] INTEGER PRIMARY KEY AUTOINCREMENT,
  [franchiseid] uniqueidentifier,
  [EventName] nvarchar COLLATE NOCASE,
  [EventTitle] nvarchar COLLATE NOCASE,
  [ProductCategory] nvarchar COLLATE NOCASE,
  [StartDate] datetime NOT NULL,
  [EndDate] datetime NOT NULL,
  [OrderTypeId] int NOT NULL DEFAULT 0,
  [ChargeCreditCard] bit,
  [DeliveryPlu] int,
  [EventDatePlu] int,
  [EventTimePlu] int,
  [EventDateDes] nvarchar COLLATE NOCASE,
  [EventTimeDes] nvarchar COLLATE NOCASE
);

CREATE TABLE [FCMTokenDevices] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [DeviceID] nvarchar COLLATE NOCASE,
  [FCMToken] nvarchar COLLATE NOCASE,
  [UserId] uniqueidentifier NOT NULL,
  [IsGuest] bit NOT NULL DEFAULT 0,
  [StoreId] uniqueidentifier,
  [CreatedDate] datetime NOT NULL,
  [LastActivatedDate] datetime NOT NULL
);

CREATE TABLE [FormControls] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE [FormScreenBodies] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [HeaderId] int NOT NULL DEFAULT 0,
  [ControlId] int,
  [Text] nvarchar COLLATE NOCASE
);

CREATE TABLE [FormScreenHeaders] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [ControlId] int
);

CREATE TABLE [FranchiseResources] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [FranchiseId] uniqueidentifier NOT NULL,
  [ResourceKey] nvarchar COLLATE NOCASE,
  [ResourceValue] nvarchar COLLATE NOCASE
);

CREATE TABLE [FranchiseSettings] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [FranchiseId] uniqueidentifier NOT NULL,
  [StoreId] uniqueidentifier,
  [SettingKey] nvarchar COLLATE NOCASE,
  [SettingValue] nvarchar COLLATE NOCASE
);

CREATE TABLE [FranchiseTabs] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [FranchiseId] uniqueidentifier NOT NULL,
  [Category] nvarchar COLLATE NOCASE,
  [Tab1] nvarchar COLLATE NOCASE,
  [Tab1Title] nvarchar COLLATE NOCASE,
  [Tab2] nvarchar COLLATE NOCASE,
  [Tab2Title] nvarchar COLLATE NOCASE,
  [Tab3] nvarchar COLLATE NOCASE,
  [Tab3Title] nvarchar COLLATE NOCASE
);

CREATE TABLE [GiftCardDenominations] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [Amount] decimal(18,2) NOT NULL DEFAULT 0
);

CREATE TABLE [GiftCards] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [CardNumber] nvarchar COLLATE NOCASE,
  [IsLocked] bit,
  [IsSold] bit NOT NULL DEFAULT 0
);

CREATE TABLE [MarketingUsers] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE [NavigationMenus] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [ApplicationName] nvarchar COLLATE NOCASE,
  [Name] nvarchar COLLATE NOCASE,
  [MenuName] nvarchar COLLATE NOCASE,
  [Roles] nvarchar COLLATE NOCASE,
  [CssName] nvarchar COLLATE NOCASE,
  [Area] nvarchar COLLATE NOCASE,
  [ControllerName] nvarchar COLLATE NOCASE,
  [ActionName] nvarchar COLLATE NOCASE,
  [LinkUrl] nvarchar COLLATE NOCASE,
  [ImageUrl] nvarchar COLLATE NOCASE,
  [ShowImages] bit,
  [DisplayOrder] int NOT NULL DEFAULT 0,
  [IsActive] bit NOT NULL DEFAULT 0
);

CREATE TABLE [OneTimeUsePromoCodes] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [StoreId] uniqueidentifier NOT NULL,
  [PromoCode] nvarchar COLLATE NOCASE,
  [SingleUseCode] nvarchar COLLATE NOCASE,
  [IsRedeem] bit NOT NULL DEFAULT 0,
  [CustomerId] uniqueidentifier
);

CREATE TABLE [OrderHistories] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [StoreId] uniqueidentifier NOT NULL,
  [CustomerId] uniqueidentifier,
  [OrderTypeId] int NOT NULL DEFAULT 0,
  [SalesDate] datetime,
  [Amount] decimal(18,2),
  [PLUSubtotal] decimal(18,2),
  [IsFavorite] bit,
  [FavoriteName] nvarchar COLLATE NOCASE,
  [IsFavoriteDefault] bit NOT NULL DEFAULT 0,
  [Address_id] int,
  [Phone_id] int
);

CREATE TABLE [OrderHistoryItems] (
  [id] uniqueidentifier NOT NULL,
  [ParentItemId] uniqueidentifier,
  [CouponItemId] uniqueidentifier,
  [CouponId] integer,
  [ProductPLU] int NOT NULL DEFAULT 0,
  [Quantity] int NOT NULL DEFAULT 0,
  [SoldPrice] decimal(18,2) NOT NULL DEFAULT 0,
  [OrderHistory_id] integer,
  PRIMARY KEY ([id])
);

CREATE TABLE [PaymentProcessorResources] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [PaymentProcessorId] int NOT NULL DEFAULT 0,
  [ResourceKey] nvarchar COLLATE NOCASE,
  [ResourceValue] nvarchar COLLATE NOCASE
);

CREATE TABLE [ProductCalories] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [FranchiseId] uniqueidentifier NOT NULL,
  [PosUPC] nvarchar COLLATE NOCASE,
  [CalorieTag] nvarchar COLLATE NOCASE
);

CREATE TABLE [ProductEvaluators] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [storeId] uniqueidentifier NOT NULL,
  [plu] int NOT NULL DEFAULT 0,
  [active_on] datetime NOT NULL,
  [deactived_on] datetime,
  [created_on] datetime NOT NULL,
  [active] bit NOT NULL DEFAULT 0,
  [EvalLevel] int NOT NULL DEFAULT 0
);

CREATE TABLE [ProductPrices] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [storeId] uniqueidentifier NOT NULL,
  [plu] int NOT NULL DEFAULT 0,
  [active_on] datetime NOT NULL,
  [deactived_on] datetime,
  [created_on] datetime NOT NULL,
  [active] bit NOT NULL DEFAULT 0,
  [priceLevel] int NOT NULL DEFAULT 0,
  [price] decimal(18,2) NOT NULL DEFAULT 0
);

CREATE TABLE [Products] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [storeId] uniqueidentifier NOT NULL,
  [plu] int NOT NULL DEFAULT 0,
  [active_on] datetime NOT NULL,
  [deactived_on] datetime,
  [created_on] datetime NOT NULL,
  [active] bit NOT NULL DEFAULT 0,
  [online_active] bit NOT NULL DEFAULT 0,
  [name] nvarchar COLLATE NOCASE,
  [description] nvarchar COLLATE NOCASE,
  [online_description] nvarchar COLLATE NOCASE,
  [Category] nvarchar COLLATE NOCASE,
  [SubCategory] nvarchar COLLATE NOCASE,
  [prodType] nvarchar COLLATE NOCASE,
  [Size] nvarchar COLLATE NOCASE,
  [prodimg] nvarchar COLLATE NOCASE,
  [ImageUrl] nvarchar COLLATE NOCASE,
  [PosUPC] nvarchar COLLATE NOCASE,
  [prodModPLU] nvarchar COLLATE NOCASE,
  [SectionLimit] nvarchar COLLATE NOCASE,
  [NoAddToCartText] nvarchar COLLATE NOCASE,
  [tags] nvarchar COLLATE NOCASE,
  [online_sort] int NOT NULL DEFAULT 0,
  [BottleDepositPlu] int,
  [FreeToppings] int NOT NULL DEFAULT 0,
  [SubItemPriceLevel] int NOT NULL DEFAULT 0,
  [SidesLimit] int NOT NULL DEFAULT 0,
  [SPOffset] int NOT NULL DEFAULT 0,
  [HideName] bit NOT NULL DEFAULT 0,
  [HideDescription] bit NOT NULL DEFAULT 0,
  [NoAddToCart] bit NOT NULL DEFAULT 0,
  [nobuilder] bit NOT NULL DEFAULT 0,
  [ShowQty] bit NOT NULL DEFAULT 0
);

CREATE TABLE [ProductTaxes] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [storeId] uniqueidentifier NOT NULL,
  [plu] int NOT NULL DEFAULT 0,
  [active_on] datetime NOT NULL,
  [deactived_on] datetime,
  [created_on] datetime NOT NULL,
  [taxRate1] bit NOT NULL DEFAULT 0,
  [taxRate2] bit NOT NULL DEFAULT 0,
  [taxRate3] bit NOT NULL DEFAULT 0,
  [taxRate4] bit NOT NULL DEFAULT 0
);

CREATE TABLE [ReportGroups] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [storeId] uniqueidentifier NOT NULL,
  [active_on] datetime NOT NULL,
  [deactived_on] datetime,
  [created_on] datetime NOT NULL,
  [GroupNumber] int NOT NULL DEFAULT 0
);

CREATE TABLE [RP_CheckItem] (
  [id] uniqueidentifier NOT NULL,
  [CheckId] integer NOT NULL,
  [ParentItemId] uniqueidentifier,
  [CouponItemId] uniqueidentifier,
  [CouponId] integer,
  [ProductPLU] int NOT NULL DEFAULT 0,
  [Quantity] int NOT NULL DEFAULT 0,
  [SoldPrice] decimal(18,2) NOT NULL DEFAULT 0,
  [TaxAmount] decimal(18,2) NOT NULL DEFAULT 0,
  [Tax1] bit NOT NULL DEFAULT 0,
  [Tax2] bit NOT NULL DEFAULT 0,
  [Tax3] bit NOT NULL DEFAULT 0,
  [Tax4] bit NOT NULL DEFAULT 0,
  [Modifier] nvarchar COLLATE NOCASE,
  PRIMARY KEY ([id])
);

CREATE TABLE [RP_Check] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [NewId] integer,
  [CustomerId] uniqueidentifier NOT NULL,
  [AgentId] uniqueidentifier,
  [AddressId] int,
  [PhoneId] int,
  [CheckSourceId] int,
  [CreatedOn] datetime,
  [ModifiedOn] datetime,
  [SalesDate] datetime,
  [ModifiedCount] int NOT NULL DEFAULT 0,
  [IPAddress] nvarchar COLLATE NOCASE,
  [UserAgent] nvarchar COLLATE NOCASE
);

CREATE TABLE [SecurityTokens] (
  [Id] uniqueidentifier NOT NULL,
  [UserId] uniqueidentifier NOT NULL,
  [IPAddress] nvarchar COLLATE NOCASE,
  [CreatedOn] datetime NOT NULL,
  [ExpiresOn] datetime NOT NULL,
  PRIMARY KEY ([Id])
);

CREATE TABLE [SmartCoupons] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [storeId] uniqueidentifier NOT NULL,
  [plu] int NOT NULL DEFAULT 0,
  [ParentCouponId] integer,
  [active_on] datetime NOT NULL,
  [deactived_on] datetime,
  [created_on] datetime NOT NULL,
  [coupon_type_id] int NOT NULL DEFAULT 0,
  [promocode] nvarchar COLLATE NOCASE,
  [coupon_description_web] nvarchar COLLATE NOCASE,
  [OfferHint] nvarchar COLLATE NOCASE,
  [PriceSort] nvarchar COLLATE NOCASE,
  [default_items] nvarchar COLLATE NOCASE,
  [CouponType12MinQty] nvarchar COLLATE NOCASE,
  [coupon_start_date] datetime NOT NULL,
  [coupon_end_date] datetime NOT NULL,
  [coupon_price] decimal(18,2),
  [regular_price] decimal(18,2),
  [maximum_discount] decimal(18,2),
  [percentage] bit,
  [available_online] bit,
  [DELVRY] bit,
  [CARRYO] bit,
  [DINEIN] bit,
  [sunday] bit,
  [monday] bit,
  [tuesday] bit,
  [wednesday] bit,
  [thursday] bit,
  [friday] bit,
  [saturday] bit,
  [limit_one_per_customer] bit,
  [AutoOrder] bit,
  [allowed_multiple] bit NOT NULL DEFAULT 0,
  [allowed_with_other_offer] bit NOT NULL DEFAULT 0,
  [use_dealbuilder] bit NOT NULL DEFAULT 0,
  [IsMobileUseOnly] bit NOT NULL DEFAULT 0,
  [ExcludeBSD] bit NOT NULL DEFAULT 0,
  [ExcludeSpeciality] bit NOT NULL DEFAULT 0,
  [required_plu_list1] nvarchar COLLATE NOCASE,
  [required_plu_list1_qty] int,
  [required_plu_list2] nvarchar COLLATE NOCASE,
  [required_plu_list2_qty] int,
  [required_plu_list3] nvarchar COLLATE NOCASE,
  [required_plu_list3_qty] int,
  [required_plu_list4] nvarchar COLLATE NOCASE,
  [required_plu_list4_qty] int,
  [required_plu_range1_low] int,
  [required_plu_range1_high] int,
  [required_plu_range1_qty] int,
  [required_plu_range2_low] int,
  [required_plu_range2_high] int,
  [required_plu_range2_qty] int,
  [required_plu_range3_low] int,
  [required_plu_range3_high] int,
  [required_plu_range3_qty] int,
  [required_plu_range4_low] int,
  [required_plu_range4_high] int,
  [required_plu_range4_qty] int
);

CREATE TABLE [StateLookups] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE [StoreCaterings] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE [StoreGlobals] (
  [storeId] uniqueidentifier NOT NULL,
  [fifthAndSeventhToppingFree] bit NOT NULL DEFAULT 0,
  [priceGreatestHalfAvg] bit NOT NULL DEFAULT 0,
  PRIMARY KEY ([storeId])
);

CREATE TABLE [StoreNavigationMenus] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [storeId] uniqueidentifier,
  [NavigationMenuId] int,
  [Exclude] bit,
  [ApplicationName] nvarchar COLLATE NOCASE,
  [Name] nvarchar COLLATE NOCASE,
  [MenuName] nvarchar COLLATE NOCASE,
  [Roles] nvarchar COLLATE NOCASE,
  [CssName] nvarchar COLLATE NOCASE,
  [Area] nvarchar COLLATE NOCASE,
  [ControllerName] nvarchar COLLATE NOCASE,
  [ActionName] nvarchar COLLATE NOCASE,
  [LinkUrl] nvarchar COLLATE NOCASE,
  [ImageUrl] nvarchar COLLATE NOCASE,
  [ShowImages] bit,
  [DisplayOrder] int NOT NULL DEFAULT 0,
  [IsActive] bit NOT NULL DEFAULT 0
);

CREATE TABLE [StoreTerritories] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [StoreId] uniqueidentifier NOT NULL,
  [Zone] nvarchar COLLATE NOCASE,
  [TaxRate] nvarchar COLLATE NOCASE
);

CREATE TABLE [StoreTimeSlotValues] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [StoreId] uniqueidentifier NOT NULL,
  [OrderTypeId] int NOT NULL DEFAULT 0,
  [BlockSlotTime] datetime NOT NULL,
  [BlockSlotTimeEnd] datetime NOT NULL,
  [BlockSlotTimeMinutes] int NOT NULL DEFAULT 0
);

CREATE TABLE [TaxRates] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [storeId] uniqueidentifier NOT NULL,
  [active_on] datetime NOT NULL,
  [deactived_on] datetime,
  [created_on] datetime NOT NULL,
  [OrderTypeId] int NOT NULL DEFAULT 0,
  [taxRate1] decimal(18,2) NOT NULL DEFAULT 0,
  [taxRate2] decimal(18,2) NOT NULL DEFAULT 0,
  [taxRate3] decimal(18,2) NOT NULL DEFAULT 0,
  [taxRate4] decimal(18,2) NOT NULL DEFAULT 0
);

CREATE TABLE [ProductUnavailables] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [storeId] uniqueidentifier NOT NULL,
  [plu] int NOT NULL DEFAULT 0,
  [active_on] datetime NOT NULL,
  [deactived_on] datetime,
  [created_on] datetime NOT NULL
);

CREATE TABLE [UserCouponHistories] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [UserId] uniqueidentifier NOT NULL,
  [CouponId] integer NOT NULL,
  [CheckItemId] uniqueidentifier NOT NULL
);

CREATE TABLE [UserInStores] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE [UserPaymentTokens] (
  [id] uniqueidentifier NOT NULL,
  [UserId] uniqueidentifier NOT NULL,
  [StoreId] uniqueidentifier NOT NULL,
  [PaymentProcessorId] int,
  [CardType] nvarchar COLLATE NOCASE,
  [CardNumber] nvarchar COLLATE NOCASE,
  [MultiToken] nvarchar COLLATE NOCASE,
  [IsDeleted] bit,
  [DeletedDateTime] datetime,
  PRIMARY KEY ([id])
);

CREATE TABLE [UserStats] (
  [id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [DollarsWithPromo] decimal(18,2),
  [DollarsWithoutPromo] decimal(18,2),
  [OrdersWithPromo] tinyint,
  [OrdersWithoutPromo] tinyint,
  [AverageDollarsWithPromo] decimal(18,2),
  [AverageDollarsWithoutPromo] decimal(18,2)
);

CREATE TABLE AspNetUsers (
    Id TEXT NOT NULL COLLATE NOCASE PRIMARY KEY,
    Email TEXT COLLATE NOCASE,
    EmailConfirmed BIT NOT NULL DEFAULT 0,
    PasswordHash TEXT COLLATE NOCASE,
    SecurityStamp TEXT COLLATE NOCASE,
    PhoneNumber TEXT COLLATE NOCASE,
    PhoneNumberConfirmed BIT NOT NULL DEFAULT 0,
    TwoFactorEnabled BIT NOT NULL DEFAULT 0,
    LockoutEndDateUtc DATETIME,
    LockoutEnabled BIT NOT NULL DEFAULT 0,
    AccessFailedCount INTEGER NOT NULL DEFAULT 0,
    UserName TEXT NOT NULL COLLATE NOCASE UNIQUE,
    LastActivityDate DATETIME NOT NULL,
    IsLockedOut BIT,
    CreateDate DATETIME NOT NULL,
    LastLoginDate DATETIME NOT NULL,
    LastPasswordChangedDate DATETIME NOT NULL,
    LastLockoutDate DATETIME,
    FailedPasswordAttemptCount INTEGER,
    FailedPasswordAttemptWindowStart DATETIME,
    PasswordResetToken TEXT COLLATE NOCASE,
    PasswordResetTokenExpirationDate DATETIME
);
CREATE TABLE AspNetRoles (
    Id TEXT NOT NULL COLLATE NOCASE PRIMARY KEY,
    Name TEXT NOT NULL COLLATE NOCASE UNIQUE
);
CREATE TABLE AspNetUserRoles (
    UserId TEXT NOT NULL COLLATE NOCASE REFERENCES AspNetUsers (Id) ON DELETE CASCADE,
    RoleId TEXT NOT NULL COLLATE NOCASE REFERENCES AspNetRoles (Id) ON DELETE CASCADE,
    PRIMARY KEY (UserId, RoleId)
);
