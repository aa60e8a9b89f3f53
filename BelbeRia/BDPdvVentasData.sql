-- Datos iniciales: tablas de departamentos y articulos.
USE BDPdv_Ventas;

INSERT INTO dbo.pdvtbt (pdvtbt_status, pdvtbt_cve, pdvtbt_des)
VALUES (1, N'01', N'Bebidas'), (1, N'02', N'Alimentos');

INSERT INTO dbo.pdvplu (pdvplu_status, pdvplu_cve, pdvplu_noml, pdvplu_nomc, pdvplu_tab, pdvplu_mod, pdvplu_pre1, pdvplu_vec, pdvplu_inv, pdvplu_tabiva, pdvplu_canplu)
VALUES (1, N'1001', N'Agua natural 600 ml', N'Agua 600', N'01', 0, 15.00, 1, 1, 1, 1.000),
       (1, N'2001', N'Torta de jamon', N'Torta jamon', N'02', 0, 45.50, 1, 1, 1, 1.000);
