// Stand-in for eBay's REST APIs (for tests and local runs): the state it keeps, seeded from a JSON file,
// and small JSON helpers. Every answer is computed from this state.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

internal sealed class App
{
    public string ClientId, ClientSecret, RuName, AcceptUrl, ConsentUserId;
    public int? CallLimit;
    public double WindowSeconds = 1;
    public DateTime WindowStart;
    public int Calls;
}

internal sealed class Seller
{
    static readonly HashSet<string> SigningMarketplaces = ["EBAY_DE", "EBAY_FR", "EBAY_IT", "EBAY_ES", "EBAY_GB", "EBAY_AT", "EBAY_BE", "EBAY_IE", "EBAY_NL", "EBAY_PL", "EBAY_CH"];
    public string UserId, Username, AccountType = "BUSINESS", RegistrationMarketplaceId;
    public bool SellerRegistrationCompleted = true;
    public JsonObject SellingLimit, Policies = []; // policies: marketplace -> fulfillment/payment/return -> [{id, name}]
    public List<string> OptedInPrograms = [];
    public Dictionary<string, JsonObject> Locations = [], Groups = [];
    public SortedDictionary<string, JsonObject> Items = new(StringComparer.Ordinal);
    public string Marketplace => RegistrationMarketplaceId;
    public bool MustSign => SigningMarketplaces.Contains(Marketplace ?? "");
}

internal sealed class Offer
{
    public string Id, SellerId, ListingId, VariationId, Status = "UNPUBLISHED";
    public JsonObject Data;
    public string Sku => Data.S("sku");
    public string Marketplace => Data.S("marketplaceId");
}

internal sealed class Listing
{
    public string Id, SellerId, MarketplaceId, GroupKey, Status;
    public List<string> OfferIds = [];
}

internal sealed class Order
{
    public string SellerId;
    public JsonObject Json;
    public List<JsonObject> Fulfillments = [];
    public string Id => Json.S("orderId");
}

internal sealed class Category
{
    public string CategoryId, Name, ParentId;
    public JsonArray Aspects = []; // [{name, required, values[]}]
    public bool Leaf;
}

internal sealed class Tree
{
    public string MarketplaceId, CategoryTreeId, CategoryTreeVersion = "1";
    public List<Category> Categories = [];
    public Category Find(string id) => Categories.FirstOrDefault(c => c.CategoryId == id);

    /// <summary>The ancestors of a category, its parent first.</summary>
    public List<Category> Ancestors(Category c)
    {
        var list = new List<Category>();
        for (var p = Find(c.ParentId); p != null; p = Find(p.ParentId)) list.Add(p);
        return list;
    }
}

internal sealed class Token
{
    public string Kind, ClientId, UserId, Scope, RedirectUri;
    public DateTime Expires;
    public bool Used;
}

internal sealed class SigningKey
{
    public string Id, ClientId, Jwe;
    public byte[] PublicKey;
    public long Created, Expires;
}

internal sealed class State
{
    public Dictionary<string, App> Apps = [];
    public Dictionary<string, Seller> Sellers = [];
    public Dictionary<string, Tree> Trees = []; // by marketplace id
    public Dictionary<string, Token> Tokens = [];
    public Dictionary<string, Offer> Offers = [];
    public Dictionary<string, Listing> Listings = [];
    public Dictionary<string, SigningKey> SigningKeys = []; // by jwe
    public List<Order> Orders = [];
    public List<JsonObject> Cancellations = [];
    public ECDsa NotificationKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string NotificationKeyId = Guid.NewGuid().ToString("N"), PublicUrl;
    long seq = 1000;

    public long Next() => ++seq;

    sealed class Seed
    {
        public List<App> Applications = [];
        public List<Seller> Sellers = [];
        public List<Tree> Taxonomy = [];
    }

    public static State Load(string path)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), J.Opts);
        var st = new State
        {
            Apps = seed.Applications.ToDictionary(a => a.ClientId), Sellers = seed.Sellers.ToDictionary(s => s.UserId),
            Trees = seed.Taxonomy.ToDictionary(t => t.MarketplaceId)
        };
        foreach (var t in seed.Taxonomy)
            foreach (var c in t.Categories) c.Leaf = !t.Categories.Any(o => o.ParentId == c.CategoryId);
        return st;
    }

    public JsonObject Dump() => J.O(new
    {
        NotificationKeyId,
        applications = Apps.Values.Select(a => new { a.ClientId, a.RuName, a.ConsentUserId, a.CallLimit, a.WindowSeconds }),
        sellers = Sellers.Values.Select(s => new { s.UserId, s.Username, s.RegistrationMarketplaceId, s.OptedInPrograms, s.Locations, items = s.Items.Values, groups = s.Groups.Values }),
        offers = Offers.Values.Select(o => Inventory.OfferJson(this, o)),
        listings = Listings.Values,
        orders = Orders.Select(o => o.Json),
        fulfillments = Orders.SelectMany(o => o.Fulfillments.Select(f => new { orderId = o.Id, fulfillment = f })),
        cancellations = Cancellations,
        signingKeys = SigningKeys.Values.Select(k => new { k.Id, k.ClientId, k.Created, k.Expires })
    });
}

/// <summary>JSON helpers.</summary>
internal static class J
{
    public static readonly JsonSerializerOptions Opts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
    };
    static readonly JsonSerializerOptions Relaxed = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static JsonObject O(object value) => JsonSerializer.SerializeToNode(value, Opts).AsObject();
    public static string Text(this JsonNode node) => node.ToJsonString(Relaxed);
    public static JsonArray Arr(IEnumerable<string> items) => new(items.Select(i => (JsonNode)i).ToArray());

    /// <summary>The string at a path of object properties (numbers and booleans as their JSON text); null when absent.</summary>
    public static string S(this JsonNode node, params string[] path)
    {
        foreach (var p in path) node = node is JsonObject o ? o[p] : null;
        return node is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : node?.GetValueKind() == JsonValueKind.Null ? null : node?.ToJsonString();
    }

    public static int? Int(JsonNode n) => int.TryParse(n.S(), NumberStyles.Integer, Inv, out var i) ? i : null;
    public static decimal? Dec(string s) => decimal.TryParse(s, NumberStyles.Number, Inv, out var d) ? d : null;
    public static object Amount(decimal d, string currency) => new { value = d.ToString("0.00", Inv), currency };
    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", Inv);
    public static string Blank(this string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>An object property, created when missing.</summary>
    public static JsonObject Obj(this JsonObject o, string name) => o[name] as JsonObject ?? (JsonObject)(o[name] = new JsonObject());
}
