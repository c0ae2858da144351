create table overal_setting
(
    id int primary key,
    dis nvarchar(500),
    [value] int
)
GO
create table CUSTOMERS
(
    SHMO int primary key,
    c_mel nvarchar(20),
    Shenaseh_Egh nvarchar(20),
    PersonalityType int,
    ShenaseHoviati nvarchar(20),
    KindSM int
)
GO
create table inventory
(
    shka int primary key,
    KalaID nvarchar(13),
    naka nvarchar(200),
    mohvah decimal(18, 3),
    vahwe decimal(18, 3)
)
GO
create table sailfact
(
    rdf__ int,
    shfacfo int,
    [date] nvarchar(10),
    shmo int,
    barbari decimal(18, 0),
    [description] nvarchar(500),
    vis_rdf int,
    sumlineall decimal(18, 0),
    [all] decimal(18, 0),
    tafif decimal(18, 0),
    SumTafifAghlam decimal(18, 0),
    done_date nvarchar(10),
    panevis nvarchar(50),
    ismodify char(1),
    active char(1),
    modpar int,
    rdf_tahbarg int,
    nah_par int,
    nah_d_text nvarchar(100),
    man_gh decimal(18, 0),
    t_date nvarchar(10),
    tasvieh char(1),
    driver_name nvarchar(100),
    rdf_driver int,
    mamorp_name nvarchar(100),
    rdf_mamorp int,
    bamandeh decimal(18, 0),
    sh_taraz_kh int,
    time_ nvarchar(11),
    shpish int,
    ba_tarikh nvarchar(10),
    chap_f char(1),
    chap_h char(1),
    tax decimal(18, 0),
    moname nvarchar(100),
    nahve_namayesh_daryaft int,
    vazn decimal(18, 3),
    sysid int,
    avarez decimal(18, 0),
    [Status] int,
    TaeedDate nvarchar(10),
    TaeedUser int,
    sumlineall_fel decimal(18, 0),
    all_fel decimal(18, 0),
    SumTafifAghlam_fel decimal(18, 0),
    tax_fel decimal(18, 0),
    avarez_fel decimal(18, 0),
    userid int,
    taffif_fel decimal(18, 0),
    MabDaryaftFactor decimal(18, 0),
    tdf int,
    ShSanadFerestande int,
    ExternalCosts decimal(18, 0),
    HajmiOverall decimal(18, 0),
    ChapWithTasvieh bit,
    ChapWhitMande bit,
    IsNasei bit,
    AllocatedPurchase bit,
    FactorType int,
    TafifHajmiDastiForoshgahi decimal(18, 0),
    TafifHajmiCusGroupForoshgahi decimal(18, 0),
    CountPrint int,
    Official bit,
    CountPrintHavale int,
    TaxID nvarchar(22),
    ReferenceID nvarchar(50),
    StatusOfSendingTaxes nvarchar(100),
    StatusOfSendingTaxesInt int,
    TaxSubmissionDate nvarchar(10),
    TaxSubmissionTime nvarchar(8),
    ReferenceNo nvarchar(50),
    RandomNumber_10digit nvarchar(50),
    SendDateAndTimeOnSM nvarchar(20),
    SendDateAndTimeOnFactor nvarchar(20),
    TaxType int,
    CodeShobeForoshande nvarchar(10)
)
GO
create table subsailfact
(
    rdf__ int,
    shfacfo int,
    SHKA int,
    rdf_anbar int,
    TEDVAH decimal(18, 3),
    TEDJOZ decimal(18, 3),
    VAHPRICE decimal(18, 0),
    JOZPRICE decimal(18, 0),
    BASTEBANDI int,
    TEDBASTEBANDI decimal(18, 3),
    LINESUM decimal(18, 0),
    PERTAFIF decimal(18, 2),
    TafifAghlam decimal(18, 0),
    RDF int,
    PERVIS decimal(18, 2),
    litakhma decimal(18, 0),
    active char(1),
    naka nvarchar(200),
    ptax decimal(18, 2),
    tax decimal(18, 0),
    avarez decimal(18, 0),
    pavarez decimal(18, 2),
    tedjoz_fel decimal(18, 3),
    tedvah_fel decimal(18, 3),
    tedbastebandi_fel decimal(18, 3),
    linesum_fel decimal(18, 0),
    litakhma_fel decimal(18, 0),
    tax_fel decimal(18, 0),
    avarez_fel decimal(18, 0),
    Gift bit,
    TafifLine decimal(18, 0),
    PerPromotion decimal(18, 2),
    PromotionValue decimal(18, 0),
    TafifLineFel decimal(18, 0),
    ScalerID int,
    GoodsTarazID int,
    Boundel int,
    MustBoundel int
)
GO
create table dar
(
    ghno int,
    Rdf_ int,
    p int,
    shfac int,
    Active int
)
GO
create table SM_Pos
(
    SM_Pos_ID int primary key,
    SwitchID nvarchar(20),
    PazirandeID nvarchar(20),
    PayaneID nvarchar(20)
)
GO
create table PosDetails
(
    ghno int,
    Rdf_ int,
    p int,
    SM_Pos_ID int,
    PosBankRdf int,
    MabPos decimal(18, 0),
    ShPeigiri nvarchar(50)
)
GO
create table back_sanad
(
    shfac int,
    kind int,
    Active int
)
GO
create table sub_back_sanad
(
    sh_back_sanad int,
    act_id int,
    shfac int,
    rdf_kh int,
    shka int,
    mohvah decimal(18, 3),
    tedvah decimal(18, 3),
    tedjoz decimal(18, 3),
    jozprice decimal(18, 0),
    kol_price decimal(18, 0),
    litakhma decimal(18, 0),
    kol_price_tafif decimal(18, 0),
    ptax decimal(18, 2),
    pavarez decimal(18, 2)
)
GO
create view VW_AllBargashti as
select sh_back_sanad, act_id, shfac, rdf_kh, shka, mohvah, tedvah, tedjoz, jozprice, kol_price, litakhma, kol_price_tafif, ptax, pavarez
from sub_back_sanad
GO
create table SM_Details
(
    SMDetailsID int identity(1,1) primary key,
    KindSM int,
    TaxID nvarchar(22),
    TaxIDReference nvarchar(22),
    ReferenceID nvarchar(50),
    DateSM nvarchar(10),
    TimeSM nvarchar(8),
    KindTasvieh int,
    Shfacfo int,
    StatusSM int,
    ShBackSanad int,
    Active int
)
GO
create table UserActivities
(
    UserID int,
    ActionID int,
    DateClient nvarchar(10),
    DateServer nvarchar(10),
    TimeServer nvarchar(8),
    GhabzNumber int,
    Shmo int,
    BankID int,
    Price decimal(18, 0),
    Comment nvarchar(1000),
    SpecailGUID nvarchar(50)
)
GO
create function dbo.ReturnDateServer()
returns nvarchar(10)
as
begin
    return format(getdate(), 'yyyy/MM/dd', 'fa-IR')
end
GO
insert into overal_setting (id, dis, [value]) values (367, 'A12B34', 0)
insert into overal_setting (id, dis, [value]) values (368, '12345678910', 0)
insert into overal_setting (id, dis, [value]) values (369, 'privatekey.txt', 0)
GO
