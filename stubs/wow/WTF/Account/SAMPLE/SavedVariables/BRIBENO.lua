-- The stand-in for a WoW folder (stubs/wow): BRIBENO's saved file, in the shape that the
-- dashboard stand-in reads: characters keyed "Name-Realm", each with named sections, and a ledger.
BRIBENO_DB = {
	["characters"] = {
		["Aldric-Silvermoon"] = {
			["gold"] = 1523400,
			["bags"] = { ["i:2589"] = 40, ["i:2592"] = 12 },
		},
		["Maelis-Silvermoon"] = {
			["gold"] = 88000,
			["professions"] = { ["Tailoring"] = 225 },
		},
	},
	["ledger"] = {
		{ ["time"] = 1765700000, ["type"] = "sale", ["item"] = "i:2589", ["quantity"] = 20, ["price"] = 150 },
		{ ["time"] = 1765703600, ["type"] = "sale", ["item"] = "i:2589", ["quantity"] = 10, ["price"] = 180 },
		{ ["time"] = 1765707200, ["type"] = "buy", ["item"] = "i:2592", ["quantity"] = 5, ["price"] = 850 },
	},
}
