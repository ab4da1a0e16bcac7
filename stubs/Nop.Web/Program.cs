// Stand-in for nopCommerce (Nop.Web): the host program.
await Nop.Web.NopHost.Build(args).RunAsync();
