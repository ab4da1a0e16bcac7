// Stand-in for eBay's REST APIs and OAuth pages (for tests and local runs).
await EbayStandIn.Build(args).RunAsync();
