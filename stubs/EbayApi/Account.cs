// Stand-in for eBay's REST APIs (for tests and local runs): Identity, Account (privileges, programs, business
// policies), inventory locations and Taxonomy (default tree, suggestions, item aspects) from the kept state.
using System.Text.Json.Nodes;

internal static class Account
{
    public static void Map(Api api)
    {
        var st = api.St;
        api.On("GET", "/commerce/identity/v1/user", Access.User, r => Api.Json(J.O(new
        {
            userId = r.Seller.UserId, username = r.Seller.Username, accountType = r.Seller.AccountType, registrationMarketplaceId = r.Seller.Marketplace
        })));

        api.On("GET", "/sell/account/v1/privilege", Access.User, r => Api.Json(new JsonObject
        {
            ["sellerRegistrationCompleted"] = r.Seller.SellerRegistrationCompleted, ["sellingLimit"] = r.Seller.SellingLimit?.DeepClone()
        }));

        api.On("GET", "/sell/account/v1/program/get_opted_in_programs", Access.User, r =>
            Api.Json(new JsonObject { ["programs"] = new JsonArray(r.Seller.OptedInPrograms.Select(p => (JsonNode)new JsonObject { ["programType"] = p }).ToArray()) }));

        api.On("POST", "/sell/account/v1/program/opt_in", Access.User, r =>
        {
            var type = r.Obj().S("programType").Blank() ?? throw r.Fail(400, 20400, "programType is required.");
            if (type is not ("OUT_OF_STOCK_CONTROL" or "PARTNER_MOTORS_DEALER" or "SELLING_POLICY_MANAGEMENT"))
                throw r.Fail(400, 20400, $"The program type {type} is not valid.", ("programType", type));
            if (r.Seller.OptedInPrograms.Contains(type)) throw r.Fail(409, 20409, $"The seller is already opted in to {type}.", ("programType", type));
            r.Seller.OptedInPrograms.Add(type);
            return Api.Json(new JsonObject());
        });

        foreach (var kind in new[] { "fulfillment", "payment", "return" })
            api.On("GET", $"/sell/account/v1/{kind}_policy", Access.User, r =>
            {
                var market = r.Q("marketplace_id") ?? throw r.Fail(400, 20401, "The query parameter marketplace_id is required.");
                // Each policy carries only its name, marketplace and id in this stub, while eBay's
                // Account API returns the full policy with its terms.
                var list = Policies(r.Seller, market, kind).Select(p => (JsonNode)new JsonObject { ["name"] = p.S("name"), ["marketplaceId"] = market, [kind + "PolicyId"] = p.S("id") }).ToArray();
                return Api.Json(new JsonObject { [kind + "Policies"] = new JsonArray(list), ["total"] = list.Length });
            });

        api.On("POST", "/sell/inventory/v1/location/{key}", Access.User, r =>
        {
            var key = r.Route("key");
            if (r.Seller.Locations.ContainsKey(key)) throw r.Fail(409, 25803, $"A location with the merchantLocationKey {key} already exists.", ("merchantLocationKey", key));
            var location = (JsonObject)r.Obj().DeepClone();
            var address = location["location"]?["address"];
            if (address.S("country").Blank() == null) throw r.Fail(400, 25802, "location.address.country is required.");
            if (address.S("postalCode").Blank() == null && (address.S("city").Blank() == null || address.S("stateOrProvince").Blank() == null))
                throw r.Fail(400, 25802, "location.address needs a postalCode, or a city and a stateOrProvince.");
            location["merchantLocationKey"] = key;
            location["merchantLocationStatus"] ??= "ENABLED";
            r.Seller.Locations[key] = location;
            return Api.Empty(204);
        });

        api.On("GET", "/sell/inventory/v1/location/{key}", Access.User, r => r.Seller.Locations.TryGetValue(r.Route("key"), out var location)
            ? Api.Json(location.DeepClone()) : throw r.Fail(404, 25804, $"No location has the merchantLocationKey {r.Route("key")}."));

        const string TaxonomyPath = "/commerce/taxonomy/v1";
        api.On("GET", TaxonomyPath + "/get_default_category_tree_id", Access.Any, r => st.Trees.TryGetValue(r.Q("marketplace_id") ?? "", out var tree)
            ? Api.Json(new JsonObject { ["categoryTreeId"] = tree.CategoryTreeId, ["categoryTreeVersion"] = tree.CategoryTreeVersion })
            : throw r.Fail(400, 62004, $"The marketplace ID '{r.Q("marketplace_id")}' is not supported.", ("marketplace_id", r.Q("marketplace_id"))));

        // leaf categories whose name (3 points a word) or ancestors' names (1 point) hold the query's words, best first
        api.On("GET", TaxonomyPath + "/category_tree/{treeId}/get_category_suggestions", Access.Any, r =>
        {
            var tree = FindTree(r);
            var words = (r.Q("q") ?? throw r.Fail(400, 62005, "The query parameter q is required.")).Split([' ', ',', ';', '-', '/'], StringSplitOptions.RemoveEmptyEntries);
            bool Has(Category c, string w) => c.Name.Contains(w, StringComparison.OrdinalIgnoreCase);
            var suggestions = tree.Categories.Where(c => c.Leaf).Select(c => (c, up: tree.Ancestors(c)))
                .Select(x => (x.c, x.up, score: words.Sum(w => (Has(x.c, w) ? 3 : 0) + (x.up.Any(a => Has(a, w)) ? 1 : 0))))
                .Where(x => x.score > 0).OrderByDescending(x => x.score).ThenBy(x => x.c.Name, StringComparer.Ordinal).Take(10)
                .Select(x => (JsonNode)new JsonObject
                {
                    ["category"] = new JsonObject { ["categoryId"] = x.c.CategoryId, ["categoryName"] = x.c.Name },
                    ["categoryTreeNodeAncestors"] = new JsonArray(x.up.Select((a, i) => (JsonNode)new JsonObject { ["categoryId"] = a.CategoryId, ["categoryName"] = a.Name, ["categoryTreeNodeLevel"] = x.up.Count - i }).ToArray()),
                    ["categoryTreeNodeLevel"] = x.up.Count + 1
                }).ToArray();
            return Api.Json(new JsonObject { ["categoryTreeId"] = tree.CategoryTreeId, ["categoryTreeVersion"] = tree.CategoryTreeVersion, ["categorySuggestions"] = new JsonArray(suggestions) });
        });

        api.On("GET", TaxonomyPath + "/category_tree/{treeId}/get_item_aspects_for_category", Access.Any, r =>
        {
            var tree = FindTree(r);
            var id = r.Q("category_id") ?? throw r.Fail(400, 62006, "The query parameter category_id is required.");
            var c = tree.Find(id) ?? throw r.Fail(404, 62007, $"The category {id} is not in the category tree {tree.CategoryTreeId}.", ("category_id", id));
            if (!c.Leaf) throw r.Fail(400, 62008, $"The category {id} is not a leaf category.", ("category_id", id));
            // Every aspect comes back here as a single-valued free-text string, with required
            // aspects given RECOMMENDED usage; eBay's Taxonomy API also returns other data types,
            // SELECTION_ONLY mode and MULTI cardinality as the category defines them.
            return Api.Json(new JsonObject
            {
                ["aspects"] = new JsonArray(c.Aspects.Select(a => (JsonNode)J.O(new
                {
                    localizedAspectName = a.S("name"),
                    aspectConstraint = new { aspectDataType = "STRING", aspectMode = "FREE_TEXT", aspectRequired = Required(a), aspectUsage = Required(a) ? "RECOMMENDED" : "OPTIONAL", itemToAspectCardinality = "SINGLE" },
                    aspectValues = (a["values"]?.AsArray() ?? []).Select(v => new { localizedValue = v.S() })
                })).ToArray())
            });
        });

        Tree FindTree(Req r) => st.Trees.Values.FirstOrDefault(t => t.CategoryTreeId == r.Route("treeId"))
            ?? throw r.Fail(404, 62003, $"The category tree {r.Route("treeId")} does not exist.", ("category_tree_id", r.Route("treeId")));
    }

    public static bool Required(JsonNode aspect) => aspect["required"]?.GetValue<bool>() == true;

    /// <summary>The seller's policies of one kind (fulfillment, payment, return) on a marketplace, from the seed.</summary>
    public static IEnumerable<JsonNode> Policies(Seller s, string marketplace, string kind) => s.Policies[marketplace]?[kind]?.AsArray().Where(p => p != null) ?? [];
}
