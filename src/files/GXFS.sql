CREATE TABLE tbProSet(proSetName TEXT, proDownMode INTEGER, proSetSort INTEGER);
CREATE TABLE TbProduct(proID TEXT, proFolder TEXT, proFile TEXT, resState TEXT, proIsDown INTEGER, resPath TEXT, proURL TEXT, proSetName TEXT);
CREATE TABLE tbResource(resID TEXT, resState TEXT);
CREATE TABLE tbOrder(proOrderNo INTEGER, proIDNo TEXT, proName TEXT, proLastOpenDate TEXT, proLastOpenTime TEXT);
