-- Base de datos de ventas de los puntos de venta: un lote, sin GO.
CREATE DATABASE BDPdv_Ventas;

CREATE TABLE BDPdv_Ventas.dbo.pdvtbt (
    pdvtbt_status int NOT NULL DEFAULT 0,
    pdvtbt_cve nvarchar(10) NOT NULL,
    pdvtbt_des nvarchar(60) NULL
);

CREATE TABLE BDPdv_Ventas.dbo.pdvplu (
    pdvplu_status int NOT NULL DEFAULT 0,
    pdvplu_cve nvarchar(20) NOT NULL,
    pdvplu_noml nvarchar(100) NULL,
    pdvplu_nomc nvarchar(40) NULL,
    pdvplu_tab nvarchar(10) NULL,
    pdvplu_mod int NULL,
    pdvplu_pre1 decimal(18,2) NULL,
    pdvplu_pre2 decimal(18,2) NULL,
    pdvplu_pre3 decimal(18,2) NULL,
    pdvplu_pre4 decimal(18,2) NULL,
    pdvplu_pre5 decimal(18,2) NULL,
    pdvplu_pre6 decimal(18,2) NULL,
    pdvplu_pre7 decimal(18,2) NULL,
    pdvplu_pre8 decimal(18,2) NULL,
    pdvplu_pre9 decimal(18,2) NULL,
    pdvplu_vec int NULL,
    pdvplu_inv int NULL,
    pdvplu_tabiva int NULL,
    pdvplu_prk1 decimal(18,2) NULL,
    pdvplu_prk2 decimal(18,2) NULL,
    pdvplu_prk3 decimal(18,2) NULL,
    pdvplu_prk4 decimal(18,2) NULL,
    pdvplu_prk5 decimal(18,2) NULL,
    pdvplu_prk6 decimal(18,2) NULL,
    pdvplu_prk7 decimal(18,2) NULL,
    pdvplu_prk8 decimal(18,2) NULL,
    pdvplu_prk9 decimal(18,2) NULL,
    pdvplu_img nvarchar(200) NULL,
    pdvplu_canplu decimal(18,3) NULL,
    pdvplu_txtplu nvarchar(200) NULL
);

CREATE TABLE BDPdv_Ventas.dbo.pdvcta (
    pdvcta_fechaventa datetime2 NOT NULL,
    pdvcta_dayofweek int NOT NULL,
    pdvcta_status int NOT NULL DEFAULT 0,
    pdvcta_now int NOT NULL DEFAULT 0,
    pdvcta_folio int NOT NULL,
    pdvcta_cajero nvarchar(50) NULL,
    pdvcta_total decimal(18,2) NULL
);

CREATE TABLE BDPdv_Ventas.dbo.salestotals (
    salestotals_fechaventa datetime2 NOT NULL,
    salestotals_dayofweek int NOT NULL,
    salestotals_status int NOT NULL DEFAULT 0,
    salestotals_now int NOT NULL DEFAULT 0,
    salestotals_tickets int NULL,
    salestotals_total decimal(18,2) NULL
);

CREATE TABLE BDPdv_Ventas.dbo.data (
    data_salesdate datetime2 NOT NULL UNIQUE,
    data_createdon datetime2 NOT NULL,
    data_lastupdatedon datetime2 NOT NULL
);
