-- Schéma initial de la base locale (une base chiffrée par utilisateur)
-- Conventions : Guid en texte ("D"), dates en texte ISO 8601, booléens en INTEGER 0/1,
-- énumérations en INTEGER (sauf UserProfile.Role, stocké par nom), montants en REAL.

-- ==================== Compte, licence, synchronisation (AuthService) ====================

CREATE TABLE AppSettings (
    Key       TEXT NOT NULL PRIMARY KEY,
    Value     TEXT,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE UserProfile (
    Id             TEXT NOT NULL PRIMARY KEY,
    Email          TEXT NOT NULL,
    FullName       TEXT,
    Role           TEXT NOT NULL,
    EmailConfirmed INTEGER NOT NULL DEFAULT 0,
    Status         TEXT,
    CreatedAt      TEXT NOT NULL,
    UpdatedAt      TEXT NOT NULL
);

CREATE TABLE License (
    Id                   TEXT NOT NULL PRIMARY KEY,
    UserId               TEXT NOT NULL,
    Type                 INTEGER NOT NULL,
    StartDate            TEXT NOT NULL,
    EndDate              TEXT NOT NULL,
    IsActive             INTEGER NOT NULL DEFAULT 0,
    StripeSubscriptionId TEXT,
    CancelAtPeriodEnd    INTEGER NOT NULL DEFAULT 0,
    CreatedAt            TEXT NOT NULL,
    UpdatedAt            TEXT NOT NULL
);

CREATE TABLE ActivatedTest (
    Id           TEXT NOT NULL PRIMARY KEY,
    TestCode     TEXT NOT NULL UNIQUE,
    TestName     TEXT,
    IsActive     INTEGER NOT NULL DEFAULT 0,
    PurchaseDate TEXT,
    CreatedAt    TEXT NOT NULL
);

CREATE TABLE SyncState (
    Entity       TEXT NOT NULL PRIMARY KEY,
    LastSyncDate TEXT
);

-- ==================== Réglages (une ligne par profil) ====================

CREATE TABLE PlanningSettings (
    Id                       TEXT NOT NULL PRIMARY KEY,
    UserProfileId            TEXT NOT NULL UNIQUE,
    FirstDayOfWeek           INTEGER NOT NULL,
    DayStartHour             INTEGER NOT NULL,
    DayEndHour               INTEGER NOT NULL,
    DefaultDurationMinutes   INTEGER NOT NULL,
    ShowWeekends             INTEGER NOT NULL DEFAULT 0,
    DefaultPriceBilan        REAL NOT NULL DEFAULT 0,
    DefaultPriceSuivi        REAL NOT NULL DEFAULT 0,
    DefaultPriceConsultation REAL NOT NULL DEFAULT 0,
    DefaultPriceAutre        REAL NOT NULL DEFAULT 0,
    CreatedAt                TEXT NOT NULL,
    UpdatedAt                TEXT NOT NULL
);

CREATE TABLE PractitionerSettings (
    Id                     TEXT NOT NULL PRIMARY KEY,
    UserProfileId          TEXT NOT NULL UNIQUE,
    PractitionerName       TEXT,
    Address                TEXT,
    City                   TEXT,
    PostalCode             TEXT,
    Phone                  TEXT,
    PractitionerEmail      TEXT,
    AdeliNumber            TEXT,
    Siret                  TEXT,
    AcceptedPaymentMethods TEXT,
    InvoicePrefix          TEXT,
    NextInvoiceNumber      INTEGER NOT NULL DEFAULT 1,
    PdfPrimaryColor        TEXT,
    Iban                   TEXT,
    SignatureImagePath     TEXT,
    CreatedAt              TEXT NOT NULL,
    UpdatedAt              TEXT NOT NULL
);

-- ==================== Patients ====================

CREATE TABLE Patient (
    Id                TEXT NOT NULL PRIMARY KEY,
    FirstName         TEXT NOT NULL,
    LastName          TEXT NOT NULL,
    DateOfBirth       TEXT NOT NULL,
    Gender            INTEGER NOT NULL DEFAULT 0,
    SchoolGrade       INTEGER NOT NULL DEFAULT 0,
    SchoolName        TEXT,
    SchoolCity        TEXT,
    RedoubledGrades   TEXT,
    HasAesh           INTEGER NOT NULL DEFAULT 0,
    AeshHoursPerWeek  INTEGER,
    HasRased          INTEGER NOT NULL DEFAULT 0,
    ParentalSituation TEXT,
    CustodyMode       TEXT,
    Email             TEXT,
    Phone             TEXT,
    Address           TEXT,
    Notes             TEXT,
    CreatedAt         TEXT NOT NULL,
    UpdatedAt         TEXT NOT NULL,
    IsDeleted         INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX IX_Patient_Name ON Patient (LastName, FirstName);

-- Une anamnèse par patient
CREATE TABLE PatientAnamnesis (
    Id        TEXT NOT NULL PRIMARY KEY,
    PatientId TEXT NOT NULL UNIQUE,
    BornAtWeeks                        INTEGER,
    BirthWeight                        REAL,
    AgeStartedWalking                  INTEGER,
    CrawlingMode                       TEXT,
    AgeDaytimeDryness                  INTEGER,
    HasDaytimeAccidents                INTEGER NOT NULL DEFAULT 0,
    DaytimeDrynessBeforePreschool      INTEGER NOT NULL DEFAULT 0,
    AgeNighttimeDryness                INTEGER,
    HasNighttimeAccidents              INTEGER NOT NULL DEFAULT 0,
    NighttimeDrynessBeforePreschool    INTEGER NOT NULL DEFAULT 0,
    OralLanguageIssues                 TEXT,
    WrittenLanguageIssues              TEXT,
    HasGlasses                         INTEGER NOT NULL DEFAULT 0,
    GlassesType                        TEXT,
    IsMyope                            INTEGER NOT NULL DEFAULT 0,
    IsHypermetrope                     INTEGER NOT NULL DEFAULT 0,
    IsAstigmate                        INTEGER NOT NULL DEFAULT 0,
    IsPresbyte                         INTEGER NOT NULL DEFAULT 0,
    HasStrabisme                       INTEGER NOT NULL DEFAULT 0,
    HasGlassesDeRepos                  INTEGER NOT NULL DEFAULT 0,
    ClumsyDropsObjects                 INTEGER NOT NULL DEFAULT 0,
    ClumsyBumpsInto                    INTEGER NOT NULL DEFAULT 0,
    ClumsyFalls                        INTEGER NOT NULL DEFAULT 0,
    SlowMovements                      INTEGER NOT NULL DEFAULT 0,
    DifficultTimeManagement            INTEGER NOT NULL DEFAULT 0,
    IsFatigable                        INTEGER NOT NULL DEFAULT 0,
    MealCutleryDifficulty              INTEGER NOT NULL DEFAULT 0,
    MealCuttingDifficulty              INTEGER NOT NULL DEFAULT 0,
    MealSpills                         INTEGER NOT NULL DEFAULT 0,
    MealFoodAround                     INTEGER NOT NULL DEFAULT 0,
    MealBringToMouth                   INTEGER NOT NULL DEFAULT 0,
    DressingFrontBack                  INTEGER NOT NULL DEFAULT 0,
    DressingButtons                    INTEGER NOT NULL DEFAULT 0,
    DressingZipper                     INTEGER NOT NULL DEFAULT 0,
    DressingSocks                      INTEGER NOT NULL DEFAULT 0,
    DressingShoes                      INTEGER NOT NULL DEFAULT 0,
    DressingLaces                      INTEGER NOT NULL DEFAULT 0,
    HygieneTeeth                       INTEGER NOT NULL DEFAULT 0,
    HygieneHair                        INTEGER NOT NULL DEFAULT 0,
    HygieneWash                        INTEGER NOT NULL DEFAULT 0,
    HygieneNose                        INTEGER NOT NULL DEFAULT 0,
    AgeBiking                          INTEGER,
    AgeSwimming                        INTEGER,
    SwimmingCoordDifficulty            INTEGER NOT NULL DEFAULT 0,
    RegularSport                       TEXT,
    ScreenTimeWeekday                  INTEGER,
    ScreenTimeWeekend                  INTEGER,
    OtherHobbies                       TEXT,
    HasPAP                             INTEGER NOT NULL DEFAULT 0,
    RelationDifficultyChildren         INTEGER NOT NULL DEFAULT 0,
    RelationDifficultyYounger          INTEGER NOT NULL DEFAULT 0,
    RelationDifficultySameAge          INTEGER NOT NULL DEFAULT 0,
    RelationDifficultyOlder            INTEGER NOT NULL DEFAULT 0,
    RelationDifficultyTeachers         INTEGER NOT NULL DEFAULT 0,
    EasySubjects                       TEXT,
    HomeworkDifficulty                 INTEGER NOT NULL DEFAULT 0,
    HomeworkTimeHours                  INTEGER,
    LackOfCareGeneral                  INTEGER NOT NULL DEFAULT 0,
    LackOfCareNotebooks                INTEGER NOT NULL DEFAULT 0,
    LackOfCareFolders                  INTEGER NOT NULL DEFAULT 0,
    LackOfCareRulers                   INTEGER NOT NULL DEFAULT 0,
    DisorganizedBackpack               INTEGER NOT NULL DEFAULT 0,
    DisorganizedLocker                 INTEGER NOT NULL DEFAULT 0,
    DisorganizedRoom                   INTEGER NOT NULL DEFAULT 0,
    ForgetsThings                      INTEGER NOT NULL DEFAULT 0,
    ForgetsHomework                    INTEGER NOT NULL DEFAULT 0,
    WritingDifficultySinceKindergarten INTEGER NOT NULL DEFAULT 0,
    SlowWriting                        INTEGER NOT NULL DEFAULT 0,
    PainfulWriting                     INTEGER NOT NULL DEFAULT 0,
    NeedsExtraTime                     INTEGER NOT NULL DEFAULT 0,
    DifficultyUnderstandingMaps        INTEGER NOT NULL DEFAULT 0,
    DifficultyUnderstandingGraphs      INTEGER NOT NULL DEFAULT 0,
    FineMotorCrafts                    INTEGER NOT NULL DEFAULT 0,
    FineMotorSmallItems                INTEGER NOT NULL DEFAULT 0,
    FineMotorColoring                  INTEGER NOT NULL DEFAULT 0,
    FineMotorGraphs                    INTEGER NOT NULL DEFAULT 0,
    DislikesDrawing                    INTEGER NOT NULL DEFAULT 0,
    DrawingsNotResembling              INTEGER NOT NULL DEFAULT 0,
    DrawingsPoor                       INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE Fratrie (
    Id        TEXT NOT NULL PRIMARY KEY,
    PatientId TEXT NOT NULL,
    Age       INTEGER NOT NULL DEFAULT 0,
    Gender    TEXT,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE INDEX IX_Fratrie_PatientId ON Fratrie (PatientId);

CREATE TABLE BilanAnterieur (
    Id               TEXT NOT NULL PRIMARY KEY,
    PatientId        TEXT NOT NULL,
    AssessmentDate   TEXT NOT NULL,
    Specialty        TEXT,
    PractitionerName TEXT,
    CreatedAt        TEXT NOT NULL,
    UpdatedAt        TEXT NOT NULL
);

CREATE INDEX IX_BilanAnterieur_PatientId ON BilanAnterieur (PatientId);

CREATE TABLE SuiviAnterieur (
    Id               TEXT NOT NULL PRIMARY KEY,
    PatientId        TEXT NOT NULL,
    StartDate        TEXT NOT NULL,
    EndDate          TEXT,
    IsOngoing        INTEGER NOT NULL DEFAULT 0,
    Specialty        TEXT,
    PractitionerName TEXT,
    CreatedAt        TEXT NOT NULL,
    UpdatedAt        TEXT NOT NULL
);

CREATE INDEX IX_SuiviAnterieur_PatientId ON SuiviAnterieur (PatientId);

CREATE TABLE AntecedentMedical (
    Id          TEXT NOT NULL PRIMARY KEY,
    PatientId   TEXT NOT NULL,
    Description TEXT,
    IsOngoing   INTEGER NOT NULL DEFAULT 0,
    CreatedAt   TEXT NOT NULL,
    UpdatedAt   TEXT NOT NULL
);

CREATE INDEX IX_AntecedentMedical_PatientId ON AntecedentMedical (PatientId);

CREATE TABLE OutilScolaire (
    Id        TEXT NOT NULL PRIMARY KEY,
    PatientId TEXT NOT NULL,
    ToolName  TEXT,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE INDEX IX_OutilScolaire_PatientId ON OutilScolaire (PatientId);

-- ==================== Champs personnalisés ====================

CREATE TABLE CustomFieldDefinition (
    Id            TEXT NOT NULL PRIMARY KEY,
    UserId        TEXT NOT NULL,
    FieldName     TEXT NOT NULL,
    FieldType     INTEGER NOT NULL,
    Section       TEXT,
    SelectOptions TEXT,
    IsRequired    INTEGER NOT NULL DEFAULT 0,
    SortOrder     INTEGER NOT NULL DEFAULT 0,
    CreatedAt     TEXT NOT NULL,
    UpdatedAt     TEXT NOT NULL,
    IsDeleted     INTEGER NOT NULL DEFAULT 0
);

-- Une valeur par (champ, patient)
CREATE TABLE CustomFieldValue (
    Id                      TEXT NOT NULL PRIMARY KEY,
    CustomFieldDefinitionId TEXT NOT NULL,
    PatientId               TEXT NOT NULL,
    Value                   TEXT,
    CreatedAt               TEXT NOT NULL,
    UpdatedAt               TEXT NOT NULL,
    UNIQUE (CustomFieldDefinitionId, PatientId)
);

CREATE INDEX IX_CustomFieldValue_PatientId ON CustomFieldValue (PatientId);

-- ==================== Bilans et tests ====================

CREATE TABLE Assessment (
    Id                     TEXT NOT NULL PRIMARY KEY,
    PatientId              TEXT NOT NULL,
    Title                  TEXT NOT NULL,
    AssessmentDate         TEXT NOT NULL,
    Status                 INTEGER NOT NULL DEFAULT 0,
    Notes                  TEXT,
    DiagnosticDifficulties TEXT,
    DiagnosticResources    TEXT,
    DiagnosticObjectives   TEXT,
    CreatedAt              TEXT NOT NULL,
    UpdatedAt              TEXT NOT NULL,
    IsDeleted              INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX IX_Assessment_PatientId ON Assessment (PatientId);

CREATE TABLE TestResult (
    Id                TEXT NOT NULL PRIMARY KEY,
    AssessmentId      TEXT NOT NULL,
    TestCode          TEXT NOT NULL,
    TestData          TEXT,
    CalculatedScores  TEXT,
    GeneratedAnalysis TEXT,
    CompletedAt       TEXT,
    CreatedAt         TEXT NOT NULL,
    UpdatedAt         TEXT NOT NULL
);

CREATE INDEX IX_TestResult_AssessmentId ON TestResult (AssessmentId);

-- ==================== Planning et facturation ====================

CREATE TABLE Appointment (
    Id                TEXT NOT NULL PRIMARY KEY,
    PatientId         TEXT,
    Title             TEXT,
    Type              INTEGER NOT NULL DEFAULT 0,
    StartTime         TEXT NOT NULL,
    DurationMinutes   INTEGER NOT NULL,
    Price             REAL NOT NULL DEFAULT 0,
    Notes             TEXT,
    Status            INTEGER NOT NULL DEFAULT 0,
    RecurrenceGroupId TEXT,
    CreatedAt         TEXT NOT NULL,
    UpdatedAt         TEXT NOT NULL,
    IsDeleted         INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX IX_Appointment_StartTime ON Appointment (StartTime);
CREATE INDEX IX_Appointment_RecurrenceGroupId ON Appointment (RecurrenceGroupId);

CREATE TABLE Facture (
    Id               TEXT NOT NULL PRIMARY KEY,
    AppointmentId    TEXT NOT NULL,
    PatientId        TEXT,
    InvoiceNumber    TEXT NOT NULL,
    GeneratedAt      TEXT NOT NULL,
    Amount           REAL NOT NULL DEFAULT 0,
    AppointmentType  INTEGER NOT NULL DEFAULT 0,
    AppointmentDate  TEXT NOT NULL,
    Status           INTEGER NOT NULL DEFAULT 0,
    PaidAt           TEXT,
    PaymentMethod    TEXT,
    PaymentReference TEXT,
    Notes            TEXT,
    CreatedAt        TEXT NOT NULL,
    UpdatedAt        TEXT NOT NULL,
    IsDeleted        INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX IX_Facture_AppointmentId ON Facture (AppointmentId);
CREATE INDEX IX_Facture_AppointmentDate ON Facture (AppointmentDate);
