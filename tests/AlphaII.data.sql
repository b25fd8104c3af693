-- Test data loaded into the SQL Server stand-in after db/AlphaII.sql; each test owns its rows.
-- A small catalogue database (dbTableDb 2) with final table sdDpt, described by the metadata
INSERT INTO dbTable VALUES (1,'sdDpt',2,1,'sdDptID',NULL,NULL,NULL), (2,'xdRsp',2,0,NULL,'xdRspRang',NULL,NULL), (3,'xdCle',2,0,NULL,'xdCleRang','xdCleNiveau',NULL),
 (4,'xtVil',2,0,NULL,'xtVilRang',NULL,NULL), (5,'xdRsn',2,0,NULL,'xdRsnRang',NULL,2), (6,'xrPro',2,0,'xrProIDsrGen','xrProRang',NULL,NULL),
 (7,'xtDif',2,0,NULL,'xtDifRang',NULL,NULL), (8,'xdPro',2,0,NULL,NULL,NULL,NULL), (9,'xdDst',2,0,NULL,'xdDstRang',NULL,NULL),
 (20,'pgVil',4,1,NULL,NULL,NULL,NULL), (21,'pgVil',5,1,NULL,NULL,NULL,NULL);
-- id, table, field, name, name2, lookup table, cross name, editable, combo order, del/upd, default, order, subzone of, naked, naked2, plain text
INSERT INTO dbZone (dbZoneID, dbZoneIDdbTable, dbZoneIDdbField, dbZoneName, dbZoneName2, dbZoneTableName, dbZoneCrossName, dbZoneBoolIsEditable,
 dbZoneOrderInComboBox, dbZoneDelOrUpdUseful, dbZoneDefaultValue, dbZoneOrderIndbField, dbZoneIsSubZoneOfRefTable, dbZoneNameNaked, dbZoneName2Naked, dbZoneBoolIsPlainText) VALUES
 (1,1,1,'sdDptCote',NULL,NULL,NULL,0,NULL,0,NULL,1,NULL,'sdDptCote',NULL,1),
 (2,1,2,'sdDptTitre',NULL,NULL,NULL,0,NULL,0,NULL,2,NULL,'sdDptTitreNaked',NULL,1),
 (3,1,3,'pdSprTexte',NULL,'pdSpr','sdDptIDpdSpr',0,NULL,0,'1',3,NULL,'pdSprTexte',NULL,0),
 (4,2,4,'spNomNomFamille','spNomPrenoms','spNom',NULL,1,NULL,1,'-1',1,NULL,'spNomNomNaked','spNomPrenomNaked',1),
 (5,2,4,'ppFctTexte',NULL,'ppFct',NULL,0,'ppFctClas',0,'1',2,NULL,'ppFctTexte',NULL,0),
 (6,3,5,'sdCleTexteCle',NULL,'sdCle','xdCleIDrefTable',1,NULL,1,'-1',1,NULL,'sdCleTexteCleNaked',NULL,1),
 (7,3,5,'xdCleNiveau',NULL,NULL,NULL,0,NULL,0,'1',2,NULL,NULL,NULL,0),
 (8,4,6,'pgVilNomFr',NULL,'pgVil',NULL,0,NULL,0,'1',1,NULL,'pgVilNomFr',NULL,0),
 (9,5,7,'xdRsnNote',NULL,NULL,NULL,0,NULL,0,'',2,NULL,'xdRsnNote',NULL,0),
 (10,6,8,'pgProTexte',NULL,'pgPro','xrProIDpgPro',0,NULL,0,'1',1,NULL,'pgProTexte',NULL,0),
 (11,7,9,'stOrgNom',NULL,'stOrg',NULL,0,NULL,0,'1',1,NULL,'stOrgNom',NULL,0),
 (12,8,8,'pgProTexte',NULL,'pgPro',NULL,0,NULL,0,'1',1,NULL,'pgProTexte',NULL,0),
 (13,9,10,'stNomNomFamille','stNomPrenom','stNom',NULL,0,NULL,0,'1',1,NULL,'stNomNomFamilleNaked','stNomPrenomNaked',1),
 (14,5,7,'pgLngNom',NULL,'pgLng','xdRsnIDpgLng',0,NULL,0,'1',1,NULL,NULL,NULL,0),
 (15,5,NULL,'xdRsnRgxdRsp',NULL,NULL,NULL,0,NULL,1,'1',0,NULL,NULL,NULL,0),
 (16,8,8,'xdProDate',NULL,NULL,NULL,0,NULL,0,NULL,2,NULL,NULL,NULL,0), (17,8,8,'xdProComm',NULL,NULL,NULL,0,NULL,0,NULL,3,NULL,NULL,NULL,0),
 (21,20,NULL,'pgVilNomFr',NULL,'pgVil',NULL,0,NULL,0,NULL,1,NULL,NULL,NULL,0),
 (22,20,NULL,'exPosTitre','exPosAnnee','exPos',NULL,0,NULL,0,NULL,2,NULL,NULL,NULL,0),
 (23,20,NULL,'pgLngNom',NULL,'pgLng',NULL,0,NULL,0,NULL,3,NULL,NULL,NULL,0),
 (24,20,NULL,'pgPayNom',NULL,'pgPay',NULL,0,'pgPayPfx',0,NULL,4,NULL,NULL,NULL,0),
 (25,20,NULL,'spNomNomFamille','spNomPrenoms','spNom',NULL,1,NULL,0,NULL,5,NULL,NULL,NULL,0),
 (26,21,NULL,'pgPayNom',NULL,'pgPay',NULL,0,NULL,0,NULL,1,NULL,'pgPayNom',NULL,1), (27,21,NULL,'pgPayPfx',NULL,'pgPay',NULL,0,NULL,0,NULL,2,NULL,'pgPayPfx',NULL,1);
-- public fields: id, db, public name, group, dc group, position
INSERT INTO dbField VALUES (1,2,'Cote',0,1,1), (2,2,'Titre',0,1,2), (3,2,'Support',0,1,3), (4,2,'Auteurs',0,1,4), (5,2,'Mots-Clés',0,1,5),
 (6,2,'Lieux',0,1,6), (7,2,'Notes',0,1,7), (8,2,'Provenance',0,1,8), (9,2,'Diffusion',0,1,9), (10,2,'Distribution',1,1,10);
-- Lookup tables
INSERT INTO pdSps VALUES (1,'Livres'), (2,'Images');
INSERT INTO pdSpr VALUES (1,1,'Livre'), (2,2,'Photographie');
INSERT INTO pgPay VALUES (1,0,'Belgique','BE',0), (2,0,'France','FR',0), (3,0,'Ancien','XX',1);
INSERT INTO pgVil VALUES (1,0,'Bruxelles',1), (2,0,'Paris',2);
INSERT INTO pgLng VALUES (1,0,'français',0), (2,0,'latin',1);
INSERT INTO expTyp VALUES (1,'Galerie');
INSERT INTO exPos VALUES (1,0,'Rétrospective','1990',1);
INSERT INTO ppFct VALUES (1,'auteur',1), (2,'illustrateur',2);
INSERT INTO spNom VALUES (1,0,'Verhaeren','Émile',1,'1855','1916','verhaeren','emile',0), (2,0,'Rolin','Dominique',1,'1913','2008','rolin','dominique',0),
 (3,0,'Ghelderode','Michel de',1,'1898','1962','ghelderode','michel-de',0);
INSERT INTO sdCle VALUES (1,0,'Mer du Nord','mer-du-nord',0,NULL), (2,0,'Théâtre','theatre',0,NULL);
INSERT INTO pgPro VALUES (1,0,'Fonds Verhaeren',0), (2,0,'Don Rolin',0), (3,0,'Achat',0);
INSERT INTO stOrg VALUES (1,0,'Théâtre National'), (2,0,'Maison Exemple');
INSERT INTO stNom VALUES (1,'Martin','Anne','martin','anne');
-- Records
INSERT INTO sdDpt VALUES (1,'ML 00001/0001','Les Villes tentaculaires','les-villes-tentaculaires','villes tentaculaires',1,0),
 (2,'ML 00002/0001','Le Cloître','le-cloitre','cloitre',1,1), (3,'AP 00003','Portrait à la mer','portrait-a-la-mer','portrait a la mer',2,0);
INSERT INTO xdRsp VALUES (1,1,1,1), (2,1,1,1), (3,1,2,2), (3,2,1,2);
INSERT INTO xdCle VALUES (1,1,1,1,'sdCle',1), (3,1,1,1,'sdCle',1), (2,1,1,3,'spNom',NULL);
INSERT INTO xtVil VALUES (1,1,1);
INSERT INTO xdRsn VALUES (1,1,1,1,'première édition');
INSERT INTO xrPro VALUES (1,1,1,'lot 1');
INSERT INTO xdPro VALUES (2,1,2,'1999','don');
INSERT INTO xtDif VALUES (1,1,1);
INSERT INTO xoInc VALUES (1,2);
INSERT INTO xdDst VALUES (3,1,1);
INSERT INTO xdRep VALUES (3);
INSERT INTO dcLin VALUES (3,2,1,'portrait.jpg','Portrait');
-- Record 4 is edited by the record tests; sdCle 10 to 13 and stOrg 10 to 11 are corrected by the correction tests
INSERT INTO spNom VALUES (4,0,'Elskamp','Max',1,'1862','1931','elskamp','max',0);
INSERT INTO sdDpt VALUES (4,'ML 00004','Chansons','chansons','chansons',1,0);
INSERT INTO xdRsp VALUES (4,1,4,1);
INSERT INTO sdCle VALUES (10,0,'Zzcorr A','zzcorr-a',0,NULL), (11,0,'Zzcorr a','zzcorr-a',0,NULL), (12,0,'Zzcorr b','zzcorr-b',0,NULL), (13,0,'Zzcorr c','zzcorr-c',0,NULL);
INSERT INTO xdCle VALUES (50,1,1,11,'sdCle',11), (51,1,1,10,'sdCle',10), (51,1,1,12,'sdCle',12), (52,1,1,13,'sdCle',13);
INSERT INTO stOrg VALUES (10,0,'Ancien nom'), (11,0,'Liste A');
-- Quick search masks
INSERT INTO rchCrt VALUES (1,'Titre',1,'sdDptTitre',NULL,NULL,NULL,1,NULL,NULL,'T',1,0,0),
 (2,'Auteur',2,'spNomNomFamille','spNom','xdRsp','spNomNomFamille',0,'spNomPrenoms',NULL,'A',2,1,0),
 (3,'Nom',3,'spNomNomNaked','spNom','xdRsp','spNomNomNaked',0,NULL,NULL,'N',3,0,1);
-- Newsletters and linked files
INSERT INTO acTus VALUES (1,'Exposition','Une exposition Verhaeren.',2020,5,1,1,7), (2,'Colloque','Un colloque.',2020,6,1,1,7), (3,'Autre','Hors lettre.',2020,6,2,1,8);
INSERT INTO xdPrp VALUES (1,63,'villes-tentaculaires'), (1,70,'https://youtube.example/v/1');
INSERT INTO lfInf VALUES ('ML 00001/0001','Poeme.pdf','Le poème',0), ('ML 00001/0001','couverture.jpg','La couverture',1), ('ML 00002/0001','Lettre.PDF','Une lettre',0);
-- Staff time: employee 7; contract of 8h (480 min) Monday to Friday from 2019 on, open-ended
INSERT INTO suQuo VALUES (7,480,1,2019,1,1,0,0,0), (7,480,2,2019,1,1,0,0,0), (7,480,3,2019,1,1,0,0,0), (7,480,4,2019,1,1,0,0,0), (7,480,5,2019,1,1,0,0,0);
INSERT INTO cgsTyp VALUES (1,'Congé','conge.png','C'), (2,'Récupération','recup.png','R'), (3,'Jour férié','ferie.png','F'), (4,'Mission','mission.png','M');
INSERT INTO cgsOff VALUES (2020,1,1);
INSERT INTO conGes VALUES (7,1,2020,3,2,2020,3,3,NULL,'vacances'), (7,2,2020,3,4,2020,3,4,NULL,NULL), (7,4,2020,3,5,2020,3,5,120,'réunion');
INSERT INTO horair VALUES (7,2020,3,5,'08:00:00','12:00:00','12:30:00','16:30:00'), (7,2020,3,6,'08:00:00','12:00:00','12:30:00','17:00:00'),
 (7,2020,3,9,'08:00:00',NULL,NULL,NULL);
