// Stand-in for eBay's REST APIs (for tests and local runs): Inventory API items, item groups, offers with
// publish/withdraw/delete (checked against the stored item, the seller's policies and locations, the taxonomy)
// and price/quantity updates. Listings are what publishing makes.
using System.Text.Json.Nodes;

internal static class Inventory
{
    const string InventoryPath = "/sell/inventory/v1/";
    const string Ended = "Listing has ended";

    public static void Map(Api api)
    {
        var st = api.St;
        api.On("PUT", InventoryPath + "inventory_item/{sku}", Access.User, r =>
        {
            var sku = Key(r, r.Route("sku"));
            var item = Body(r, "groupIds", "inventoryItemGroupKeys");
            item["sku"] = sku;
            item["locale"] ??= r.H("Content-Language").Replace('-', '_');
            var created = r.Seller.Items.TryAdd(sku, item);
            r.Seller.Items[sku] = item;
            RefreshSku(st, r.Seller, sku);
            return Api.Empty(created ? 201 : 204);
        });

        // offset is a page index, as on eBay
        api.On("GET", InventoryPath + "inventory_item", Access.User, r =>
        {
            int limit = J.Int(r.Q("limit")) ?? 25, page = J.Int(r.Q("offset")) ?? 0;
            if (limit is < 1 or > 200 || page < 0) throw r.Fail(400, 25706, "limit must be 1-200 and offset (a page index) 0 or more.");
            var all = r.Seller.Items.Values.ToList();
            var items = all.Skip(page * limit).Take(limit).Select(i =>
            {
                var o = (JsonObject)i.DeepClone();
                var keys = r.Seller.Groups.Values.Where(g => Variants(g).Contains(i.S("sku"))).Select(g => g.S("inventoryItemGroupKey")).ToList();
                if (keys.Count > 0) (o["groupIds"], o["inventoryItemGroupKeys"]) = (J.Arr(keys), J.Arr(keys));
                return (JsonNode)o;
            }).ToArray();
            string Href(int p) => $"{r.BaseUrl}{InventoryPath}inventory_item?limit={limit}&offset={p}";
            var result = new JsonObject { ["href"] = Href(page), ["inventoryItems"] = new JsonArray(items), ["limit"] = limit, ["size"] = items.Length, ["total"] = all.Count };
            if ((page + 1) * limit < all.Count) result["next"] = Href(page + 1);
            return Api.Json(result);
        });

        api.On("PUT", InventoryPath + "inventory_item_group/{key}", Access.User, r =>
        {
            var key = Key(r, r.Route("key"));
            var group = Body(r);
            group["inventoryItemGroupKey"] = key;
            if (Variants(group).FirstOrDefault(s => !r.Seller.Items.ContainsKey(s)) is { } missing)
                throw r.Fail(400, 25702, $"The variant SKU {missing} has no inventory item.", ("sku", missing));
            var created = r.Seller.Groups.TryAdd(key, group);
            r.Seller.Groups[key] = group;
            return Api.Empty(created ? 201 : 204);
        });

        api.On("POST", InventoryPath + "offer", Access.User, r =>
        {
            var data = Body(r, "offerId", "status", "listing");
            var sku = data.S("sku");
            if (sku == null || !r.Seller.Items.ContainsKey(sku)) throw r.Fail(400, 25702, $"The SKU {sku} has no inventory item.", ("sku", sku));
            if (data.S("marketplaceId") == null || data.S("format") == null) throw r.Fail(400, 25002, "marketplaceId and format are required.");
            if (Offers(st, r.Seller).FirstOrDefault(o => o.Sku == sku && o.Marketplace == data.S("marketplaceId") && o.Data.S("format") == data.S("format")) is { } old)
                throw r.Fail(400, 25002, "Offer entity already exists.", ("offerId", old.Id));
            var offer = new Offer { Id = "6" + st.Next().ToString("D9"), SellerId = r.Seller.UserId, Data = data };
            st.Offers[offer.Id] = offer;
            return Api.Json(new JsonObject { ["offerId"] = offer.Id }, 201);
        });

        api.On("PUT", InventoryPath + "offer/{offerId}", Access.User, r =>
        {
            var offer = FindOffer(r);
            var data = Body(r, "offerId", "status", "listing");
            NotEnded(r, offer);
            foreach (var kept in new[] { "sku", "marketplaceId", "format" }) data[kept] = offer.Data[kept]?.DeepClone();
            offer.Data = data;
            RefreshSku(st, r.Seller, offer.Sku);
            return Api.Empty(204);
        });

        api.On("GET", InventoryPath + "offer", Access.User, r =>
        {
            // This stub filters offers only by sku and returns every match in one answer,
            // reporting a fixed limit of 25; it ignores the marketplace_id, format, limit and
            // offset query parameters that eBay's getOffers uses to narrow and page the result.
            var sku = r.Q("sku") ?? throw r.Fail(400, 25707, "The sku query parameter is required.");
            var list = Offers(st, r.Seller).Where(o => o.Sku == sku).Select(o => (JsonNode)OfferJson(st, o)).ToArray();
            return list.Length == 0 ? throw r.Fail(404, 25713, $"No offer exists for SKU {sku}.", ("sku", sku))
                : Api.Json(new JsonObject { ["offers"] = new JsonArray(list), ["total"] = list.Length, ["size"] = list.Length, ["limit"] = 25 });
        });

        api.On("GET", InventoryPath + "offer/{offerId}", Access.User, r => Api.Json(OfferJson(st, FindOffer(r))));

        api.On("POST", InventoryPath + "offer/{offerId}/publish", Access.User, r =>
        {
            var offer = FindOffer(r);
            NotEnded(r, offer);
            if (r.Seller.Groups.Values.FirstOrDefault(g => Variants(g).Contains(offer.Sku)) is { } g)
                throw r.Fail(400, 25002, $"SKU {offer.Sku} is a variant of the group {g.S("inventoryItemGroupKey")}: publish it with publish_by_inventory_item_group.");
            var errors = Validate(st, r.Seller, offer, null);
            return errors.Count > 0 ? throw new Fail(400, Api.Errors(false, [.. errors]))
                : Api.Json(new JsonObject { ["listingId"] = Publish(st, r.Seller, [offer], null).Id });
        });

        api.On("POST", InventoryPath + "offer/{offerId}/withdraw", Access.User, r =>
        {
            var offer = FindOffer(r);
            if (offer.Status != "PUBLISHED") throw r.Fail(400, 25002, (IsEnded(st, offer) ? Ended + ". " : "") + "The offer is not published.", ("offerId", offer.Id));
            End(st, [offer]);
            return Api.Json(new JsonObject { ["listingId"] = offer.ListingId });
        });

        api.On("DELETE", InventoryPath + "offer/{offerId}", Access.User, r =>
        {
            var offer = FindOffer(r);
            End(st, [offer]);
            if (offer.ListingId != null) st.Listings.GetValueOrDefault(offer.ListingId)?.OfferIds.Remove(offer.Id);
            st.Offers.Remove(offer.Id);
            return Api.Empty(204);
        });

        api.On("POST", InventoryPath + "offer/publish_by_inventory_item_group", Access.User, r =>
        {
            var group = Group(r, out var market);
            var (errors, offers) = (new List<JsonObject>(), new List<Offer>());
            var specs = (group["variesBy"]?["specifications"]?.AsArray() ?? []).Select(s => s.S("name")).Where(n => n != null).ToList();
            if (Variants(group).Count == 0 || specs.Count == 0) errors.Add(Error(25013, "The group needs variantSKUs and variesBy.specifications."));
            foreach (var sku in Variants(group))
            {
                var offer = Offers(st, r.Seller).FirstOrDefault(o => o.Sku == sku && o.Marketplace == market);
                if (offer == null)
                {
                    errors.Add(Error(25002, $"No offer exists for the variant SKU {sku} on {market}.", ("sku", sku)));
                    continue;
                }
                NotEnded(r, offer);
                errors.AddRange(Validate(st, r.Seller, offer, group));
                var aspects = Aspects(r.Seller.Items[sku], null);
                errors.AddRange(specs.Where(n => !aspects.ContainsKey(n)).Select(n => Error(25016, $"The variant SKU {sku} has no value for {n}.", ("sku", sku), ("aspect", n))));
                offers.Add(offer);
            }
            return errors.Count > 0 ? throw new Fail(400, Api.Errors(false, [.. errors]))
                : Api.Json(new JsonObject { ["listingId"] = Publish(st, r.Seller, offers, group.S("inventoryItemGroupKey")).Id });
        });

        api.On("POST", InventoryPath + "offer/withdraw_by_inventory_item_group", Access.User, r =>
        {
            var group = Group(r, out var market);
            var offers = Offers(st, r.Seller).Where(o => Variants(group).Contains(o.Sku) && o.Marketplace == market).ToList();
            if (!offers.Any(o => o.Status == "PUBLISHED"))
                throw r.Fail(400, 25002, (offers.Any(o => IsEnded(st, o)) ? Ended + ". " : "") + $"The group is not published on {market}.");
            End(st, offers);
            return Api.Empty(204);
        });

        api.On("POST", InventoryPath + "bulk_update_price_quantity", Access.User, r =>
        {
            var requests = r.Obj()["requests"]?.AsArray() ?? [];
            if (requests.Count is 0 or > 25) throw r.Fail(400, 25001, "requests must hold 1 to 25 entries.");
            var responses = new JsonArray();
            foreach (var q in requests)
            {
                var sku = q.S("sku");
                void Answer(string offerId, string error) => responses.Add(J.O(new
                {
                    statusCode = error == null ? 200 : 404, sku, offerId, errors = error == null ? null : new[] { Error(25702, error) }
                }));
                if (sku == null || !r.Seller.Items.TryGetValue(sku, out var item))
                {
                    Answer(null, $"The SKU {sku} has no inventory item.");
                    continue;
                }
                if (J.Int(q["shipToLocationAvailability"]?["quantity"]) is int qty) item.Obj("availability").Obj("shipToLocationAvailability")["quantity"] = qty;
                var updates = q["offers"]?.AsArray() ?? [];
                if (updates.Count == 0) Answer(null, null);
                foreach (var u in updates)
                {
                    if (st.Offers.GetValueOrDefault(u.S("offerId") ?? "") is not { } offer || offer.SellerId != r.Seller.UserId || offer.Sku != sku)
                    {
                        Answer(u.S("offerId"), $"The offer {u.S("offerId")} of SKU {sku} does not exist.");
                        continue;
                    }
                    if (J.Int(u["availableQuantity"]) is int available) offer.Data["availableQuantity"] = available;
                    if (u["price"] is JsonObject price) offer.Data.Obj("pricingSummary")["price"] = price.DeepClone();
                    Answer(offer.Id, null);
                }
                RefreshSku(st, r.Seller, sku);
            }
            return Api.Json(new JsonObject { ["responses"] = responses }, responses.All(x => J.Int(x["statusCode"]) == 200) ? 200 : 207);
        });

        Offer FindOffer(Req r) => st.Offers.GetValueOrDefault(r.Route("offerId")) is { } o && o.SellerId == r.Seller.UserId ? o
            : throw r.Fail(404, 25713, $"The offer {r.Route("offerId")} does not exist.", ("offerId", r.Route("offerId")));

        void NotEnded(Req r, Offer o)
        {
            if (IsEnded(st, o)) throw r.Fail(400, 25019, $"{Ended}: listing {o.ListingId} of offer {o.Id} has ended; delete the offer and create a new one.", ("listingId", o.ListingId));
        }
    }

    static JsonObject Error(long id, string message, params (string, string)[] ps) => Api.Error(id, "API_INVENTORY", message, null, false, ps);

    static string Key(Req r, string key) => key.Length <= 50 ? key : throw r.Fail(400, 25707, "A SKU or group key must not be longer than 50 characters.", ("sku", key));

    /// <summary>A copy of the body without the fields the server owns; Content-Language is required.</summary>
    static JsonObject Body(Req r, params string[] serverFields)
    {
        if (r.H("Content-Language") == null) throw r.Fail(400, 25709, "Invalid value for header Content-Language: it is required (e.g. de-DE).");
        var body = (JsonObject)r.Obj().DeepClone();
        foreach (var f in serverFields) body.Remove(f);
        return body;
    }

    static JsonObject Group(Req r, out string market)
    {
        var body = r.Obj();
        var key = body.S("inventoryItemGroupKey");
        market = body.S("marketplaceId") ?? throw r.Fail(400, 25002, "marketplaceId is required.");
        return r.Seller.Groups.GetValueOrDefault(key ?? "") ?? throw r.Fail(404, 25725, $"The inventory item group {key} does not exist.", ("inventoryItemGroupKey", key));
    }

    static IEnumerable<Offer> Offers(State st, Seller s) => st.Offers.Values.Where(o => o.SellerId == s.UserId);

    public static List<string> Variants(JsonObject group) => (group["variantSKUs"]?.AsArray() ?? []).Select(v => v.S()).ToList();

    static bool IsEnded(State st, Offer o) => st.Listings.GetValueOrDefault(o.ListingId ?? "")?.Status == "ENDED";

    /// <summary>The offer with its server fields, as getOffer returns it.</summary>
    public static JsonObject OfferJson(State st, Offer o)
    {
        var json = (JsonObject)o.Data.DeepClone();
        (json["offerId"], json["status"]) = (o.Id, o.Status);
        if (o.ListingId != null)
            json["listing"] = new JsonObject { ["listingId"] = o.ListingId, ["listingStatus"] = st.Listings.GetValueOrDefault(o.ListingId)?.Status ?? "ENDED", ["listingOnHold"] = false };
        return json;
    }

    static Dictionary<string, JsonArray> Aspects(JsonObject item, JsonObject group)
    {
        var result = new Dictionary<string, JsonArray>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in new[] { item["product"]?["aspects"], group?["aspects"] })
            foreach (var (name, values) in source as JsonObject ?? [])
                if (values is JsonArray a && a.Any(v => v.S().Blank() != null)) result[name] = a;
        return result;
    }

    /// <summary>Everything publishing needs, checked from the stored state: one error per problem.</summary>
    static List<JsonObject> Validate(State st, Seller s, Offer o, JsonObject group)
    {
        var errors = new List<JsonObject>();
        void Miss(bool missing, long id, string message, params (string, string)[] ps)
        {
            if (missing) errors.Add(Api.Error(id, "API_INVENTORY", message, $"{message} (offer {o.Id}, SKU {o.Sku})", false, ps));
        }
        var item = s.Items.GetValueOrDefault(o.Sku);
        var market = o.Marketplace ?? "";
        Miss(item == null, 25702, $"The SKU {o.Sku} has no inventory item.", ("sku", o.Sku));
        if (item == null) return errors;
        Miss((group.S("title") ?? item.S("product", "title")).Blank() == null, 25002, "The title is missing.");
        Miss((group.S("description") ?? item.S("product", "description") ?? o.Data.S("listingDescription")).Blank() == null, 25002, "The item description is missing.");
        Miss(!(group?["imageUrls"] as JsonArray ?? []).Concat(item["product"]?["imageUrls"] as JsonArray ?? []).Any(i => i.S().Blank() != null), 25014, "At least one picture (imageUrls) is required.");
        Miss(item.S("condition").Blank() == null, 25021, "The item condition is missing.");
        Miss(item.S("availability", "shipToLocationAvailability", "quantity") == null && o.Data["availableQuantity"] == null, 25004, "The quantity is missing.");
        var categoryId = o.Data.S("categoryId");
        var category = st.Trees.GetValueOrDefault(market)?.Find(categoryId);
        Miss(category?.Leaf != true, 25005, $"The category ID {categoryId} is not a leaf category of the {market} category tree.", ("categoryId", categoryId));
        var aspects = Aspects(item, group);
        foreach (var a in category?.Aspects.Where(a => Account.Required(a) && !aspects.ContainsKey(a.S("name"))) ?? [])
            Miss(true, 25002, $"The item specific {a.S("name")} is missing.", ("aspect", a.S("name")));
        Miss(J.Dec(o.Data.S("pricingSummary", "price", "value")) is not > 0 || o.Data.S("pricingSummary", "price", "currency") == null, 25003, "The price is missing or invalid.");
        foreach (var (kind, id) in new[] { ("fulfillment", 25007), ("payment", 25008), ("return", 25009) })
        {
            var policy = o.Data.S("listingPolicies", kind + "PolicyId");
            Miss(!Account.Policies(s, market, kind).Any(p => policy != null && p.S("id") == policy), id, $"The {kind} policy {policy} does not exist for this seller on {market}.", (kind + "PolicyId", policy));
        }
        var key = o.Data.S("merchantLocationKey");
        Miss(s.Locations.GetValueOrDefault(key ?? "")?.S("merchantLocationStatus") is null or "DISABLED", 25002, $"The inventory location {key} does not exist or is disabled.", ("merchantLocationKey", key));
        return errors;
    }

    /// <summary>Publishes offers into one listing (the one they already have, else a new one) and computes its status.</summary>
    static Listing Publish(State st, Seller s, List<Offer> offers, string groupKey)
    {
        var listing = offers.Select(o => st.Listings.GetValueOrDefault(o.ListingId ?? "")).FirstOrDefault(l => l != null);
        if (listing == null)
            st.Listings[(listing = new Listing { Id = "11" + st.Next().ToString("D10"), SellerId = s.UserId, MarketplaceId = offers[0].Marketplace, GroupKey = groupKey }).Id] = listing;
        foreach (var o in offers)
        {
            (o.ListingId, o.Status) = (listing.Id, "PUBLISHED");
            if (groupKey != null) o.VariationId ??= "5" + st.Next().ToString("D11");
            if (!listing.OfferIds.Contains(o.Id)) listing.OfferIds.Add(o.Id);
        }
        Refresh(st, listing);
        return listing;
    }

    static void End(State st, List<Offer> offers)
    {
        foreach (var o in offers.Where(o => o.Status == "PUBLISHED"))
        {
            o.Status = "UNPUBLISHED";
            if (st.Listings.GetValueOrDefault(o.ListingId ?? "") is { } l) l.Status = "ENDED";
        }
    }

    /// <summary>The quantity an offer can sell: the item's quantity, capped by the offer's availableQuantity.</summary>
    public static int Quantity(State st, Offer o)
    {
        int? qty = J.Int(st.Sellers[o.SellerId].Items.GetValueOrDefault(o.Sku)?["availability"]?["shipToLocationAvailability"]?["quantity"]), available = J.Int(o.Data["availableQuantity"]);
        return Math.Max(0, Math.Min(qty ?? available ?? 0, available ?? qty ?? 0));
    }

    static void Refresh(State st, Listing l)
    {
        if (l.Status != "ENDED")
            l.Status = l.OfferIds.Select(id => st.Offers.GetValueOrDefault(id)).Where(o => o?.Status == "PUBLISHED").Sum(o => Quantity(st, o)) > 0 ? "ACTIVE" : "OUT_OF_STOCK";
    }

    /// <summary>Recomputes the listings that sell a SKU after its quantity changed.</summary>
    public static void RefreshSku(State st, Seller s, string sku)
    {
        foreach (var l in Offers(st, s).Where(o => o.Sku == sku).Select(o => st.Listings.GetValueOrDefault(o.ListingId ?? "")).Where(l => l != null).ToList())
            Refresh(st, l);
    }
}
