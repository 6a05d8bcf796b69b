-- A sample addon that the dashboard stand-in (stubs/dashboard) serves in place of BRIBENO.
BRIBENO_DB = BRIBENO_DB or { characters = {}, ledger = {} }
