-- The stand-in for a WoW folder (stubs/wow): TradeSkillMaster's saved file, with the accounting
-- records that TellaRex sends.
TradeSkillMasterDB = {
	["_version"] = 1,
	["r@Silvermoon@internalData@csvSales"] = "itemString,stackSize,quantity,price,otherPlayer,player,time,source\ni:2589,20,20,150,Brenna,Aldric,1765700000,Auction\ni:2589,10,10,180,Corin,Aldric,1765703600,Auction\ni:2592,5,5,900,Dara,Maelis,1765707200,Auction\ni:4306,1,1,400,Merchant,Aldric,1765710800,Vendor",
	["r@Silvermoon@internalData@csvBuys"] = "itemString,stackSize,quantity,price,otherPlayer,player,time,source\ni:2592,5,5,850,Edda,Aldric,1765600000,Auction",
	["s@Aldric - Silvermoon@internalData@money"] = 1523400,
}
