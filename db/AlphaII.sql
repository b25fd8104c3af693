-- AlphaII: the tables and columns that the library's SQL names, its function and its procedure.
-- Metadata that describes the catalogue tables
CREATE TABLE dbTable (dbTableID int PRIMARY KEY, dbTableName nvarchar(50), dbTableDb int, dbTableFinalField int DEFAULT 0,
    dbTableIDField nvarchar(50), dbTableRang nvarchar(50), dbTableSupOrderField nvarchar(100), dbTableIsSubTableOF int);
CREATE TABLE dbZone (dbZoneID int PRIMARY KEY, dbZoneIDdbTable int, dbZoneIDdbField int, dbZoneName nvarchar(50), dbZoneName2 nvarchar(50),
    dbZoneTableName nvarchar(50), dbZoneCrossName nvarchar(50), dbZoneBoolIsEditable int DEFAULT 0, dbZoneOrderInComboBox nvarchar(50),
    dbZoneDelOrUpdUseful int DEFAULT 0, dbZoneSupZonesInSelect nvarchar(100), dbZoneDefaultValue nvarchar(50), dbZoneOrderIndbField int DEFAULT 0,
    dbZoneIsSubZoneOfRefTable nvarchar(50), dbZoneNameNaked nvarchar(50), dbZoneName2Naked nvarchar(50), dbZoneBoolIsPlainText int DEFAULT 0);
CREATE TABLE dbField (dbFieldID int PRIMARY KEY, dbFielddb int, dbFieldNamePublic nvarchar(100), dbFieldGroup int DEFAULT 0,
    dbFielddcGroup int DEFAULT 0, dbFieldPosition int DEFAULT 0);
-- Search masks
CREATE TABLE rchCrt (rchCrtID int PRIMARY KEY, rchCrtNom nvarchar(50), rchCrtClas int, rchCrtChp nvarchar(100), rchCrtTb nvarchar(50),
    rchCrtTb2 nvarchar(50), rchCrtChp2 nvarchar(100), rchCrtPavt int DEFAULT 0, rchCrtChpPrenom nvarchar(100), rchCrtComplement nvarchar(100),
    rchCrtInitiale nvarchar(5), rchCrtClas2 int DEFAULT 0, rchCrtRejetDe int DEFAULT 0, rchCrtgetNaked int DEFAULT 0);
-- Corrections log
CREATE TABLE dcLog (dcLogID int IDENTITY(1,1) PRIMARY KEY, dcLogIDsuGenSubmitter int, dcLogDate nvarchar(30), dcLogZoneTableName nvarchar(50),
    dcLogCentralTableName nvarchar(50), dcLogIDFalseData int, dcLogFalseDataTexte nvarchar(max), dcLogIDdcVac int, dcLogIDReplacementData int,
    dcLogReplacementDataTexte nvarchar(max), dcLogIDdcVst int, dcLogIDsuGenAdmin int);
-- Staff time
CREATE TABLE horair (horIDsuGen int, horYear int, horMonth int, horDay int, horTime1 nvarchar(8), horTime2 nvarchar(8), horTime3 nvarchar(8), horTime4 nvarchar(8));
CREATE TABLE suQuo (suQuoIDsuGen int, suQuoContractDuration int, suQuoWeekDay int, suQuoYearD int, suQuoMonthD int, suQuoDayD int,
    suQuoYearF int, suQuoMonthF int, suQuoDayF int);
CREATE TABLE conGes (conGesIDsuGen int, conGesType int, conGesYearD int, conGesMonthD int, conGesDayD int, conGesYearF int, conGesMonthF int,
    conGesDayF int, conGesDuree int, conGesComm nvarchar(200));
CREATE TABLE cgsTyp (cgsTypID int PRIMARY KEY, cgsTypTexte nvarchar(100), cgsTypImage nvarchar(100), cgsTypAbrev nvarchar(10));
CREATE TABLE cgsOff (cgsOffYear int, cgsOffMonth int, cgsOffDay int);
-- Catalogue
CREATE TABLE sdDpt (sdDptID int PRIMARY KEY, sdDptCote nvarchar(50), sdDptTitre nvarchar(400), sdDptTitreNaked nvarchar(400), sdDptTriTitre nvarchar(400),
    sdDptIDpdSpr int, sdDptNumerique int DEFAULT 0);
CREATE TABLE pdSps (pdSpsID int PRIMARY KEY, pdSpsTexte nvarchar(100));
CREATE TABLE pdSpr (pdSprID int PRIMARY KEY, pdSprIDpdSps int, pdSprTexte nvarchar(100));
CREATE TABLE spNom (spNomID int PRIMARY KEY, spNomIDsuGenCreator int, spNomNomFamille nvarchar(100), spNomPrenoms nvarchar(100), spNomIDpgPay int,
    spNomDateNaissance nvarchar(20), spNomDateDeces nvarchar(20), spNomNomNaked nvarchar(100), spNomPrenomNaked nvarchar(100), spNomDeprecated int DEFAULT 0);
CREATE TABLE ppFct (ppFctID int PRIMARY KEY, ppFctTexte nvarchar(100), ppFctClas int);
CREATE TABLE xdRsp (xdRspIDsdDpt int, xdRspRang int, xdRspIDspNom int, xdRspIDppFct int);
CREATE TABLE xdRsn (xdRsnIDsdDpt int, xdRsnRgxdRsp int, xdRsnRang int, xdRsnIDpgLng int, xdRsnNote nvarchar(200));
CREATE TABLE sdCle (sdCleID int PRIMARY KEY, sdCleIDsuGenCreator int, sdCleTexteCle nvarchar(200), sdCleTexteCleNaked nvarchar(200),
    sdCleDeprecated int DEFAULT 0, sdCleDeprecationForTable nvarchar(50));
CREATE TABLE xdCle (xdCleIDsdDpt int, xdCleRang int, xdCleNiveau int, xdCleIDrefTable int, xdCleRefTable nvarchar(10), xdCleIDsdCle int);
CREATE TABLE pgPro (pgProID int PRIMARY KEY, pgProIDsuGenCreator int, pgProTexte nvarchar(200), pgProDeprecated int DEFAULT 0);
CREATE TABLE xrPro (xrProIDsrGen int, xrProRang int, xrProIDpgPro int, xrProTexte nvarchar(200));
CREATE TABLE xdPro (xdProIDsdDpt int, xdProRang int, xdProIDpgPro int, xdProDate nvarchar(20), xdProComm nvarchar(200));
CREATE TABLE stNom (stNomID int PRIMARY KEY, stNomNomFamille nvarchar(100), stNomPrenom nvarchar(100), stNomNomFamilleNaked nvarchar(100), stNomPrenomNaked nvarchar(100));
CREATE TABLE xdDst (xdDstIDsdDpt int, xdDstRang int, xdDstIDstNom int);
CREATE TABLE dcLin (dcLinIDFiche int, dcLinIDBase int, dcLintype int, dcLinTexte nvarchar(200), dcLinTitre nvarchar(200));
CREATE TABLE xdRep (xdRepIDsdDpt int);
CREATE TABLE pgPay (pgPayID int PRIMARY KEY, pgPayIDsuGenCreator int, pgPayNom nvarchar(100), pgPayPfx nvarchar(10), pgPayDeprecated int DEFAULT 0);
CREATE TABLE pgVil (pgVilID int PRIMARY KEY, pgVilIDsuGenCreator int, pgVilNomFr nvarchar(100), pgVilIDpgPay int);
CREATE TABLE xtVil (xtVilIDsdDpt int, xtVilRang int, xtVilIDpgVil int);
CREATE TABLE expTyp (expTypID int PRIMARY KEY, expTypTexte nvarchar(100));
CREATE TABLE exPos (exPosID int PRIMARY KEY, exPosIDsuGenCreator int, exPosTitre nvarchar(200), exPosAnnee nvarchar(10), exPosLieu int);
CREATE TABLE pgLng (pgLngID int PRIMARY KEY, pgLngIDsuGenCreator int, pgLngNom nvarchar(100), pgLngDeprecated int DEFAULT 0);
CREATE TABLE stOrg (stOrgID int PRIMARY KEY, stOrgIDsuGenCreator int, stOrgNom nvarchar(200));
CREATE TABLE xoInc (xoIncIDstOrg int, xoIncIDstOrg2 int);
CREATE TABLE xtDif (xtDifIDsdDpt int, xtDifRang int, xtDifIDstOrg int);
CREATE TABLE acTus (acTusID int PRIMARY KEY, acTusTitre nvarchar(200), acTusBref nvarchar(max), acTusAnnee int, acTusMois int, acTusJour int,
    acTusIDacTca int, ActusIDnwLtrToSend int);
CREATE TABLE xdPrp (xdPrpIDsdDpt int, xdPrpIDpgPrp int, xdPrpValeur nvarchar(400));
CREATE TABLE lfInf (lfInfCote nvarchar(50), lfInfFichier nvarchar(200), lfInfLegende nvarchar(400), lfInfAffiche int DEFAULT 0);
GO
-- Lower case, accents dropped, and each character that is not a letter or digit turned into "-"
CREATE FUNCTION dbo.GetNakedString (@text nvarchar(max))
RETURNS nvarchar(max)
AS
BEGIN
    RETURN LOWER(TRANSLATE(@text, N'àáâãäåçèéêëìíîïñòóôõöùúûüýÿÀÁÂÃÄÅÇÈÉÊËÌÍÎÏÑÒÓÔÕÖÙÚÛÜÝ ''’",.;:!?()[]{}/\&+*_=<>«»#%$@|~^°',
        N'aaaaaaceeeeiiiinooooouuuuyyaaaaaaceeeeiiiinooooouuuuy-----------------------------------'))
END
GO
-- Runs a search equation and returns its rows (column id)
CREATE PROCEDURE dbo.GetIDFromSqlEquation @equation nvarchar(max), @userID int, @dbid nvarchar(10)
AS
BEGIN
    SET NOCOUNT ON;
    EXEC (@equation);
END
GO
