-- Tables of the patient card site (T-SQL). The SQL Server stand-in loads this on a new database.
create table Pat_Master_Info (
    HospitalID varchar(20) not null, PatientID varchar(20) not null, Operator varchar(20), OutpNo varchar(20), InpNo varchar(20),
    Name nvarchar(50), enName varchar(50), Sex nvarchar(4), Birthday datetime, Country varchar(10), Native varchar(10), Nation varchar(10),
    BloodType varchar(4), CertificateClass nvarchar(20), CertificateNo varchar(30), Marriage nvarchar(10), Occupation varchar(10),
    FeeType nvarchar(20), VIPGrade int, PhoneticCode varchar(20), WangCode varchar(20), OperDate datetime,
    constraint PK_Pat_Master_Info primary key (HospitalID, PatientID));
create table Pat_Extension_Info (
    HospitalID varchar(20) not null, PatientID varchar(20) not null, Organization nvarchar(100), Address nvarchar(100), ZipCode varchar(10),
    EMail varchar(50), MobilePhone varchar(20), HomePhone varchar(20), BusinessPhone varchar(20), Fax varchar(20), LinkMan nvarchar(50),
    LMRelation varchar(10), LMAddress nvarchar(100), LMZipCode varchar(10), LMPhone varchar(20), LMFax varchar(20), ActiveServiceFlag char(1),
    InsuranceType nvarchar(20), InsuranceID varchar(30), GeneticDisease nvarchar(200), Allergic nvarchar(200), Password varchar(20),
    constraint PK_Pat_Extension_Info primary key (HospitalID, PatientID));
create table Card_Master_Info (
    HospitalID varchar(20) not null, CardNo varchar(30) not null, PatientID varchar(20), CardFlag char(1), BlacklistFlag char(1),
    LastUseDate datetime, ActiveFlag char(1), UsageFlag char(1), Memo nvarchar(200), CardType varchar(10),
    constraint PK_Card_Master_Info primary key (HospitalID, CardNo));
create table Card_Operate_Info (
    HospitalID varchar(20) not null, CardNo varchar(30) not null, PatientID varchar(20), CardOperate char(1), OperMemo nvarchar(200),
    OperDate datetime, Operator varchar(20), Cost decimal(10,2));
create table Card_Usage_Type (
    HospitalID varchar(20) not null, UsageTypeCode varchar(10) not null, UsageType nvarchar(50), Price decimal(10,2), UseFlag char(1),
    constraint PK_Card_Usage_Type primary key (HospitalID, UsageTypeCode));
create table G_S_Nation (NationCode varchar(10) primary key, NationName nvarchar(50));
create table G_S_Country (CountryCode varchar(10) primary key, CountryName nvarchar(50));
create table G_S_Area (AreaCode varchar(10) primary key, AreaName nvarchar(50));
create table G_S_Occupation (OccupationCode varchar(10) primary key, OccupationName nvarchar(50));
create table G_S_CertificateClass (CertificateClassCode varchar(10) primary key, CertificateClassName nvarchar(50));
create table G_S_Relationship (RelationshipCode varchar(10) primary key, RelationshipName nvarchar(50));
create table G_B_FeeType (HospitalID varchar(20) not null, FeeType nvarchar(20) not null, constraint PK_G_B_FeeType primary key (HospitalID, FeeType));
create table G_B_InsuranceType (HospitalID varchar(20) not null, InsuranceType nvarchar(20) not null, FeeType nvarchar(20),
    constraint PK_G_B_InsuranceType primary key (HospitalID, InsuranceType));
create table G_B_Worker (HospitalID varchar(20) not null, WorkerID varchar(20) not null, Name nvarchar(50),
    constraint PK_G_B_Worker primary key (HospitalID, WorkerID));
create table G_B_flow_parameter (HospitalID varchar(20) not null, pname nvarchar(50) not null, pvalue nvarchar(50), PDisableFlag int,
    constraint PK_G_B_flow_parameter primary key (HospitalID, pname));
create table G_B_System_Parameter (HospitalID varchar(20) not null, ParamName nvarchar(50) not null, ParamValue nvarchar(200),
    constraint PK_G_B_System_Parameter primary key (HospitalID, ParamName));
create table G_B_Account_Rights (HospitalID varchar(20) not null, AccountID varchar(20) not null, SystemCode varchar(20) not null, Rights nvarchar(400),
    constraint PK_G_B_Account_Rights primary key (HospitalID, AccountID, SystemCode));
