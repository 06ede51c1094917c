-- Database schema of DORSARIONetService01: the tables the SQL in src/ reads and writes,
-- with the columns that SQL uses (views the code reads are created as tables).
-- The same file is loaded into every database the configuration names: web (WEBDBSTRING),
-- variations (VARIAZIONIDBSTRING), customers (CLIENTEDBSTRING), consolidated
-- (CONSUNTIVIDBSTRING) and domains (DOMDBSTRING); in tests they may all be one file.
--   VWD*  definitions: modalities, their phases, reports, report parameters, attachments.
--   VWA*  pratiche: header, phases/reports/parameters/NDGs copied from the definitions,
--         their sub-pratica copies, process states, state history, authorisation iter,
--         DIU buffers, batch errors, state descriptions.
--   RE*   budget data of a bank: UDV rows, period columns, UDV column of an entity type,
--         data codes, entity values, customers (NDG).
--   other attachment link table and web users' mail addresses.
--   service configuration (RWDCFG, the table a PropertyBag is loaded from), options
--         (RWDOPT), trace rows, web sessions, users, profiles and their permissions,
--         pratica numbering and the procedure that hands out numbers.
-- A line GO ends a batch, as for sqlcmd: the procedure at the end is a batch of its own.
-- Dates are CHAR(8) yyyyMMdd, times CHAR(6) HHmmss; a pratica code is 10 characters.

-- ---------------------------------------------------------------------------------------
-- Definition tables (web database)
-- ---------------------------------------------------------------------------------------

-- Modality of a pratica: its type (A automatic, M manual, C not budget) and budget numbers.
CREATE TABLE VWDModalita (
    P_MODALITA INT NOT NULL PRIMARY KEY,
    MODALITA VARCHAR(10),
    TIPOLOGIA CHAR(1),
    DESCRIZIONE VARCHAR(255),
    NUM_BUDGET VARCHAR(255)
);

-- Banks (or the installation) a modality is offered to.
CREATE TABLE VWDModalitaBanche (
    P_MODALITA INT,
    BANCA INT
);

-- Phases of a modality, in PROGRESSIVO order.
CREATE TABLE VWDModalitaFasi (
    P_MODALITA INT,
    P_FASE INT,
    PROGRESSIVO INT
);

-- Phases of a modality for the sub-pratica.
CREATE TABLE VWDModalitaFasiSottoPratica (
    P_MODALITA INT,
    P_FASE INT,
    PROGRESSIVO INT
);

-- Phase: its code and description.
CREATE TABLE VWDFasi (
    P_FASE INT NOT NULL PRIMARY KEY,
    FASE VARCHAR(20),
    DESCRIZIONE VARCHAR(255)
);

-- Reports of a phase, in PROGRESSIVO order.
CREATE TABLE VWDFasiReport (
    P_FASE INT,
    P_REPORT INT,
    PROGRESSIVO INT
);

-- Report: type letter and name of its template, P process / E editing, manual flag.
CREATE TABLE VWDReport (
    P_REPORT INT NOT NULL PRIMARY KEY,
    TIPO_REPORT CHAR(1),
    NOME_REPORT VARCHAR(100),
    TIPOLOGIA CHAR(1),
    DESCRIZIONE VARCHAR(255),
    FLAG_MANUALE CHAR(1),
    NUM_BUDGET VARCHAR(255)
);

-- Reports linked to a report (shown with it).
CREATE TABLE VWDReportCollegati (
    P_REPORT INT,
    P_COLLEGATO INT
);

-- Parameters of a report (TIPO_ENTITA '11' is a list of NDGs).
CREATE TABLE VWDReportParametri (
    P_REPORT INT NOT NULL,
    PARAMETRO VARCHAR(16) NOT NULL,
    DESCRIZIONE VARCHAR(255),
    TIPO_ENTITA VARCHAR(2),
    COD_ENTITA VARCHAR(16),
    PUNTO_DI_VISTA VARCHAR(6),
    LIVELLO INT,
    VALORI_AMMESSI VARCHAR(255),
    VAL_DEFAULT VARCHAR(255),
    CELLA VARCHAR(50),
    TIPO VARCHAR(10),
    LUNGHEZZA INT,
    PRIMARY KEY (P_REPORT, PARAMETRO)
);

-- Attachment catalogue: file path and description.
CREATE TABLE VWDAllegati (
    P_ALLEGATO INT NOT NULL PRIMARY KEY,
    PATH VARCHAR(255),
    DESCRIZIONE VARCHAR(255)
);

-- What an attachment belongs to: TIPOLOGIA M modality / F phase / R report, P_TIPOLOGIA its key.
CREATE TABLE VWDFRMAllegati (
    P_ALLEGATO INT,
    TIPOLOGIA CHAR(1),
    P_TIPOLOGIA INT
);

-- Banks (or the installation) an attachment is offered to.
CREATE TABLE VWDAllegatiBanche (
    P_ALLEGATO INT,
    BANCA INT
);

-- ---------------------------------------------------------------------------------------
-- Pratica tables (web database)
-- ---------------------------------------------------------------------------------------

-- Pratica header. STATO_PRATICA holds StatiPratica as text, '-1' (NonDefinito) on creation;
-- STATO_SOTTOPRATICA holds StatiSottoPratica. RILEVANZA defaults to 0 because the list of
-- pratiche converts it to a number (DORSARIOPratiche.cs) and the insert does not set it.
CREATE TABLE VWAPRT (
    BANCA INT NOT NULL,
    COD_PRATICA VARCHAR(10) NOT NULL,
    DESCRIZIONE VARCHAR(255),
    DESCRIZIONE_ESTESA VARCHAR(255),
    PERIODO_RIF CHAR(6),
    TIPOLOGIA CHAR(1),
    MODALITA VARCHAR(10),
    DATA_CREAZIONE CHAR(8),
    DATA_AGGIORNAMENTO CHAR(8),
    DATA_ESPORTAZIONE CHAR(8),
    STATO_PRATICA VARCHAR(2),
    NUM_BUDGET VARCHAR(255),
    UID_CREAZIONE VARCHAR(50),
    UID_AGGIORNAMENTO VARCHAR(50),
    UID_ESPORTAZIONE VARCHAR(50),
    NOTE VARCHAR(8000),
    RILEVANZA INT DEFAULT 0,
    TIPOLOGIA_PRATICA CHAR(1),
    DATA_ESPORTAZIONE_PRATICA CHAR(8),
    UID_ESPORTAZIONE_PRATICA VARCHAR(50),
    SOTTOPRATICA INT,
    STATO_SOTTOPRATICA CHAR(1),
    DATA_ATTIVAZIONE_SOTTOPRATICA CHAR(8),
    DATA_ESPORTAZIONE_SOTTOPRATICA CHAR(8),
    UID_ATTIVAZIONE_SOTTOPRATICA VARCHAR(50),
    UID_ESPORTAZIONE_SOTTOPRATICA VARCHAR(50),
    PRIMARY KEY (BANCA, COD_PRATICA)
);

-- Reports of the pratica with their phase; exactly these six columns in this order
-- (the pratica load query UNIONs SELECT * of it with six columns).
CREATE TABLE VWAPRA (
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    P_REPORT INT,
    PROGRESSIVO INT,
    FASE VARCHAR(20),
    D_FASE VARCHAR(255)
);

-- Sub-pratica copy of VWAPRA (same columns, same order: copied with SELECT *).
CREATE TABLE VWAPRAsottopratica (
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    P_REPORT INT,
    PROGRESSIVO INT,
    FASE VARCHAR(20),
    D_FASE VARCHAR(255)
);

-- Reports of the pratica, copied from VWDReport with the template version.
CREATE TABLE VWAReport (
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    P_REPORT INT,
    TIPO_REPORT CHAR(1),
    NOME_REPORT VARCHAR(100),
    TIPOLOGIA CHAR(1),
    DESCRIZIONE VARCHAR(255),
    FLAG_MANUALE CHAR(1),
    NUM_BUDGET VARCHAR(255),
    VERSIONE VARCHAR(10)
);

-- Sub-pratica copy of VWAReport (same columns, same order).
CREATE TABLE VWAReportSottoPratica (
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    P_REPORT INT,
    TIPO_REPORT CHAR(1),
    NOME_REPORT VARCHAR(100),
    TIPOLOGIA CHAR(1),
    DESCRIZIONE VARCHAR(255),
    FLAG_MANUALE CHAR(1),
    NUM_BUDGET VARCHAR(255),
    VERSIONE VARCHAR(10)
);

-- Linked reports of the pratica's reports.
CREATE TABLE VWAReportCollegati (
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    P_REPORT INT,
    P_COLLEGATO INT
);

-- Sub-pratica copy of VWAReportCollegati (same columns, same order).
CREATE TABLE VWAReportCollegatiSottoPratica (
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    P_REPORT INT,
    P_COLLEGATO INT
);

-- Parameters of the pratica's reports with their values.
CREATE TABLE VWAReportParametri (
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    P_REPORT INT,
    PARAMETRO VARCHAR(16),
    DESCRIZIONE VARCHAR(255),
    TIPO_ENTITA VARCHAR(2),
    COD_ENTITA VARCHAR(16),
    PUNTO_DI_VISTA VARCHAR(6),
    LIVELLO INT,
    VALORI_AMMESSI VARCHAR(255),
    VAL_DEFAULT VARCHAR(255),
    CELLA VARCHAR(50),
    TIPO VARCHAR(10),
    LUNGHEZZA INT,
    VAL_PARAMETRO VARCHAR(255),
    VAL_DESCRI VARCHAR(255)
);

-- Sub-pratica copy of VWAReportParametri (same columns, same order).
CREATE TABLE VWAReportParametriSottoPratica (
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    P_REPORT INT,
    PARAMETRO VARCHAR(16),
    DESCRIZIONE VARCHAR(255),
    TIPO_ENTITA VARCHAR(2),
    COD_ENTITA VARCHAR(16),
    PUNTO_DI_VISTA VARCHAR(6),
    LIVELLO INT,
    VALORI_AMMESSI VARCHAR(255),
    VAL_DEFAULT VARCHAR(255),
    CELLA VARCHAR(50),
    TIPO VARCHAR(10),
    LUNGHEZZA INT,
    VAL_PARAMETRO VARCHAR(255),
    VAL_DESCRI VARCHAR(255)
);

-- NDG list of a parameter of entity type '11', one row per NDG from PROGRESSIVO 1.
CREATE TABLE VWARepParNDG (
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    P_REPORT INT,
    PARAMETRO VARCHAR(16),
    PROGRESSIVO INT,
    NDG VARCHAR(16),
    INTESTAZIONE VARCHAR(255)
);

-- Sub-pratica copy of VWARepParNdg (same columns, same order).
CREATE TABLE VWARepParNdgSottoPratica (
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    P_REPORT INT,
    PARAMETRO VARCHAR(16),
    PROGRESSIVO INT,
    NDG VARCHAR(16),
    INTESTAZIONE VARCHAR(255)
);

-- Attachments of the pratica (TIPOLOGIA P/F/R, COD_TIPOLOGIA the pratica, phase or report);
-- P_ALLEGATO is read back with SCOPE_IDENTITY and left out of a column-less INSERT ... SELECT.
CREATE TABLE VWAAllegati (
    P_ALLEGATO INT IDENTITY(1,1) PRIMARY KEY,
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    TIPOLOGIA CHAR(1),
    COD_TIPOLOGIA VARCHAR(20),
    PATH VARCHAR(255),
    DESCRIZIONE VARCHAR(255),
    FLAG_UTENTE CHAR(1)
);

-- Sub-pratica copy of VWAAllegati.
CREATE TABLE VWAAllegatiSottoPratica (
    P_ALLEGATO INT IDENTITY(1,1) PRIMARY KEY,
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    TIPOLOGIA CHAR(1),
    COD_TIPOLOGIA VARCHAR(20),
    PATH VARCHAR(255),
    DESCRIZIONE VARCHAR(255),
    FLAG_UTENTE CHAR(1)
);

-- Process rows of the reports; the latest (highest COUNTER) row gives the report's state
-- (StatiReport as a number).
CREATE TABLE VWAStatoProcessi (
    COUNTER INT IDENTITY(1,1) PRIMARY KEY,
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    P_REPORT INT,
    DATA CHAR(8),
    ORA CHAR(6),
    STATO_PROCESSO INT,
    DESCRIZIONE VARCHAR(2000),
    UID VARCHAR(50)
);

-- State history of the reports, read in COUNTER order.
CREATE TABLE VWAStatiHistory (
    COUNTER INT IDENTITY(1,1) PRIMARY KEY,
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    P_REPORT INT,
    DATA CHAR(8),
    ORA CHAR(6),
    STATO_PROCESSO INT,
    DESCRIZIONE VARCHAR(2000),
    UID VARCHAR(50),
    IDATTIVITA INT,
    VERSIONE INT,
    VERS_RIPRISTINATA VARCHAR(20)
);

-- Authorisation iter of a report: one row per entity, AUTORIZZATA 'S' once authorised.
CREATE TABLE VWAIter (
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    P_REPORT INT,
    TIPO_ENTITA VARCHAR(2),
    PUNTO_DI_VISTA VARCHAR(6),
    COD_ENTITA VARCHAR(16),
    AUTORIZZATA CHAR(1),
    UID VARCHAR(50),
    DATA CHAR(8),
    ORA CHAR(6)
);

-- DIU buffers (data typed into a report sheet) of a report of the pratica (BudgetComune).
CREATE TABLE VWADIU (
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    P_REPORT INT,
    VERSIONE VARCHAR(10),
    ID_ATTIVITA VARCHAR(20),
    DATI VARCHAR(8000)
);

-- Errors of automatic pratiche; written with INSERT ... VALUES (banca, pratica, message),
-- so exactly these three columns in this order.
CREATE TABLE VWAAUTOERR (
    BANCA INT,
    COD_PRATICA VARCHAR(10),
    MESSAGGIO VARCHAR(2000)
);

-- Descriptions of the states: TIPO P pratica / F phase / R report, COD_STATO the number.
CREATE TABLE VWASTATI (
    TIPO CHAR(1) NOT NULL,
    COD_STATO INT NOT NULL,
    DESCRIZIONE_ESTESA VARCHAR(255),
    PRIMARY KEY (TIPO, COD_STATO)
);

-- ---------------------------------------------------------------------------------------
-- Budget tables (variations, consolidated, customers and domains databases of a bank)
-- ---------------------------------------------------------------------------------------

-- UDV rows: budget data by key fields (widths of the RU/SU/SV export record). The pratica
-- code sits in the column READIML maps to the pratica's entity type (e.g. CAMPO_R1), the
-- sub-pratica flag '1' in the column of option SOTTOPRATICA_CAMPO_UDV (e.g. CAMPO_R2).
-- VALORE_01 ... VALORE_12 are the period amounts; REARIP.NOME_COLONNA names one of them.
CREATE TABLE REAUDV (
    BANCA INT,
    NUM_BUDGET CHAR(1),
    COD_PROVN_DATI_RED CHAR(2),
    COD_DATO CHAR(4),
    COD_UO CHAR(5),
    CONTO CHAR(10),
    COD_DIVISA CHAR(3),
    TIPO_OPERAZIONE CHAR(6),
    SEGMENTO CHAR(10),
    CANALE CHAR(4),
    PRODOTTO_COMM CHAR(10),
    PTF_CLIENTE CHAR(10),
    PTF_CLIENTE_OLD CHAR(10),
    GESTORE CHAR(10),
    CAMPO_N1 CHAR(10),
    CAMPO_N2 CHAR(10),
    CAMPO_R1 CHAR(10),
    CAMPO_R2 CHAR(10),
    VALORE_01 FLOAT,
    VALORE_02 FLOAT,
    VALORE_03 FLOAT,
    VALORE_04 FLOAT,
    VALORE_05 FLOAT,
    VALORE_06 FLOAT,
    VALORE_07 FLOAT,
    VALORE_08 FLOAT,
    VALORE_09 FLOAT,
    VALORE_10 FLOAT,
    VALORE_11 FLOAT,
    VALORE_12 FLOAT
);

-- Periods to export (yyyyMM) and the REAUDV column holding each one's amount.
CREATE TABLE REARIP (
    BANCA INT NOT NULL,
    ID_APPLICAZIONE CHAR(1) NOT NULL,
    PERIODO_RIF CHAR(6) NOT NULL,
    NOME_COLONNA VARCHAR(30),
    PRIMARY KEY (BANCA, ID_APPLICAZIONE, PERIODO_RIF)
);

-- REAUDV column (CAMPO_DB) that holds the codes of an entity type, per installation and class.
CREATE TABLE READIML (
    BANCA INT,
    ID_APPLICAZIONE CHAR(1),
    TIPO_ENTITA VARCHAR(2),
    CAMPO_DB VARCHAR(30)
);

-- Data code of each REAUDV key column (class 'U'), used by the J5 export record.
CREATE TABLE REDCLD (
    CLASSE_DATO CHAR(1) NOT NULL,
    CAMPO_DB VARCHAR(30) NOT NULL,
    COD_DATO CHAR(4),
    PRIMARY KEY (CLASSE_DATO, CAMPO_DB)
);

-- Values of the entity types (portfolio, organisational unit, segment ...) with descriptions.
CREATE TABLE REDVEN (
    BANCA INT,
    TIPO_ENTITA VARCHAR(2),
    COD_ENTITA VARCHAR(16),
    DESCRIZIONE_VAL_ENTITA VARCHAR(255)
);

-- Customers (NDG) of a bank with their names.
CREATE TABLE REAGDG (
    BANCA INT,
    NDG VARCHAR(16),
    INTESTAZIONE VARCHAR(255)
);

-- ---------------------------------------------------------------------------------------
-- Other tables (web database)
-- ---------------------------------------------------------------------------------------

-- Link between a catalogue attachment and a definition (WD) or pratica (WA) attachment;
-- written with INSERT ... VALUES, so exactly these three columns in this order.
CREATE TABLE VWXAllegatiRaccordo (
    P_ALLEGATO_CATALOGO INT,
    TIPOLOGIA_P_ALLEGATO CHAR(2),
    P_ALLEGATO INT
);

-- Mail address of a user, for the iter mails.
CREATE TABLE RWSUSR (
    UID VARCHAR(50),
    INDIRIZZO_MAIL VARCHAR(255)
);

-- ---------------------------------------------------------------------------------------
-- Service tables (web database)
-- ---------------------------------------------------------------------------------------

-- Configuration of a service, key by key (the table named by the service's TableConfig).
CREATE TABLE RWDCFG (
    CHIAVE VARCHAR(100) NOT NULL PRIMARY KEY,
    VALORE VARCHAR(2000)
);

-- Options: of the system (TIPO 'S', ENTITA 'SYSTEM') or of a bank (TIPO 'B', ENTITA the bank).
CREATE TABLE RWDOPT (
    TIPO CHAR(1) NOT NULL,
    ENTITA VARCHAR(16) NOT NULL,
    OPZIONE VARCHAR(50) NOT NULL,
    CODICE VARCHAR(50) NOT NULL,
    VALORE VARCHAR(2000),
    PRIMARY KEY (TIPO, ENTITA, OPZIONE, CODICE)
);

-- Timing markers written when the TRACE_SPOT option is on.
CREATE TABLE _TRACE_SPOT (
    DATA_ORA VARCHAR(23),
    COD_PRATICA VARCHAR(10),
    DESCRIZIONE VARCHAR(255)
);

-- Web sessions, by SID; the Excel add-in's requests carry the SID.
CREATE TABLE RDBWSSessionInfo (
    SID VARCHAR(50),
    WEBUserID VARCHAR(50),
    WEBCurrentBank INT,
    WINUserID VARCHAR(50),
    XLAClearCache VARCHAR(50)
);

-- Users of the application and their profile.
CREATE TABLE VWDUSR (
    UID VARCHAR(50) NOT NULL PRIMARY KEY,
    PROFILO VARCHAR(50)
);

-- Tree of profiles: a profile inherits what its descendants are enabled to.
CREATE TABLE VWDPROFILI (
    PROFILO VARCHAR(50) NOT NULL PRIMARY KEY,
    PROFILO_PADRE VARCHAR(50)
);

-- Entities (REDVEN) of a bank that a user may see, by entity type and point of view.
CREATE TABLE VWDABIL (
    UID VARCHAR(50),
    BANCA INT,
    TIPO_ENTITA VARCHAR(2),
    PUNTO_DI_VISTA VARCHAR(6),
    COD_ENTITA VARCHAR(16)
);

-- Reports a profile is enabled to.
CREATE TABLE VWRELR (
    PROFILO VARCHAR(50),
    TIPO_REPORT CHAR(1),
    NOME_REPORT VARCHAR(100)
);

-- Last pratica number handed out per bank.
CREATE TABLE VWANUMPRATICA (
    BANCA INT NOT NULL PRIMARY KEY,
    ULTIMO_NUMERO INT
);

-- Hands out the next pratica number of a bank, ten digits.
GO
CREATE PROCEDURE spu_GetNewNumPratica @BANCA INT
AS
BEGIN
    BEGIN TRAN
    IF NOT EXISTS (SELECT BANCA FROM VWANUMPRATICA WHERE BANCA = @BANCA)
        INSERT INTO VWANUMPRATICA (BANCA, ULTIMO_NUMERO) VALUES (@BANCA, 0)
    UPDATE VWANUMPRATICA SET ULTIMO_NUMERO = ULTIMO_NUMERO + 1 WHERE BANCA = @BANCA
    SELECT RIGHT('0000000000' + CAST(ULTIMO_NUMERO AS VARCHAR(10)), 10) AS NUMPRATICA FROM VWANUMPRATICA WHERE BANCA = @BANCA
    COMMIT
END
GO

-- V12 web platform (stand-in): the documents of the reports by version (TIPO_DOCUMENTO 'R' the
-- report, 'P' its package), saved to the file system when a report runs in a V12 context.
CREATE TABLE VWDReportDocumenti (
    P_REPORT INT,
    VERSIONE INT,
    TIPO_DOCUMENTO CHAR(1),
    DOCUMENTO VARCHAR(8000)
);
