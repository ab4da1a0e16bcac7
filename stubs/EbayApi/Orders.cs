// Stand-in for eBay's REST APIs (for tests and local runs): Fulfillment API orders and shipping fulfillments,
// Post-Order cancellations, and the buyer's side (a purchase of a published listing, a buyer's cancel request).
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

internal static class Orders
{
    const string FulfillmentPath = "/sell/fulfillment/v1/";

    public static void Map(Api api)
    {
        var st = api.St;
        // getOrders: by orderIds, or filtered by creationdate/lastmodifieddate ranges, oldest first, paged by record offset
        api.On("GET", FulfillmentPath + "order", Access.User, r =>
        {
            var mine = st.Orders.Where(o => o.SellerId == r.Seller.UserId);
            if (r.Q("orderIds") is { } idList)
            {
                var ids = idList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (ids.Length > 50) throw r.Fail(400, 30800, "At most 50 order IDs can be requested at once.");
                var found = mine.Where(o => ids.Contains(o.Id)).Select(Summary).ToArray();
                return Api.Json(new JsonObject { ["orders"] = new JsonArray(found), ["total"] = found.Length });
            }
            var filter = r.Q("filter");
            foreach (var part in filter?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [])
            {
                // Only creationdate and lastmodifieddate ranges are accepted here; any other
                // filter, such as orderfulfillmentstatus, which eBay's getOrders accepts, fails
                // with 400 in this stub.
                var m = Regex.Match(part, @"^(creationdate|lastmodifieddate):\[(.*?)\.\.(.*?)\]$");
                if (!m.Success) throw r.Fail(400, 30700, $"Invalid filter '{part}': use creationdate:[from..to] or lastmodifieddate:[from..to].", ("filter", part));
                var field = m.Groups[1].Value == "creationdate" ? "creationDate" : "lastModifiedDate";
                DateTime? from = Date(r, m.Groups[2].Value), to = Date(r, m.Groups[3].Value);
                mine = mine.Where(o => Date(r, o.Json.S(field)) is var d && !(d < from) && !(d > to));
            }
            int limit = J.Int(r.Q("limit")) ?? 50, offset = J.Int(r.Q("offset")) ?? 0;
            if (limit is < 1 or > 200 || offset < 0) throw r.Fail(400, 30900, "limit must be 1-200 and offset 0 or more.");
            // With neither orderIds nor a filter, every order of the seller is listed here,
            // whereas eBay's getOrders then returns only the orders created in the last 90 days.
            var all = mine.OrderBy(o => o.Json.S("creationDate"), StringComparer.Ordinal).ToList();
            string Href(int at) => $"{r.BaseUrl}{FulfillmentPath}order?{(filter == null ? "" : "filter=" + Uri.EscapeDataString(filter) + "&")}limit={limit}&offset={at}";
            var result = new JsonObject { ["href"] = Href(offset), ["total"] = all.Count, ["limit"] = limit, ["offset"] = offset, ["orders"] = new JsonArray(all.Skip(offset).Take(limit).Select(Summary).ToArray()) };
            if (offset + limit < all.Count) result["next"] = Href(offset + limit);
            return Api.Json(result);
        });

        api.On("GET", FulfillmentPath + "order/{orderId}", Access.User, r => Api.Json(FindOrder(r).Json.DeepClone()));

        api.On("POST", FulfillmentPath + "order/{orderId}/shipping_fulfillment", Access.User, r =>
        {
            var order = FindOrder(r);
            var body = r.Obj();
            if (order.Json.S("cancelStatus", "cancelState") == "CANCELED") throw r.Fail(409, 32500, $"Order {order.Id} is canceled and cannot be shipped.");
            if (body["lineItems"] is not JsonArray { Count: > 0 } refs) throw r.Fail(400, 32600, "At least one line item is required.");
            var shippedDate = body.S("shippedDate") ?? J.Now();
            Date(r, shippedDate);
            var planned = new Dictionary<string, int>();
            foreach (var li in refs)
            {
                var id = li.S("lineItemId");
                var line = Lines(order).FirstOrDefault(l => l.S("lineItemId") == id) ?? throw r.Fail(409, 32501, $"Line item {id} is not in order {order.Id}.", ("lineItemId", id));
                var left = (J.Int(line["quantity"]) ?? 0) - Shipped(order, id) - planned.GetValueOrDefault(id);
                var qty = J.Int(li["quantity"]) is int q && q > 0 ? q : left; // no quantity: what is left
                if (left <= 0 || qty > left) throw r.Fail(409, 32502, $"Line item {id} has {Math.Max(left, 0)} unit(s) left to ship, not {qty}.", ("lineItemId", id));
                planned[id] = planned.GetValueOrDefault(id) + qty;
            }
            var fulfillment = J.O(new
            {
                fulfillmentId = "9" + st.Next().ToString("D12"), shippedDate, shippingCarrierCode = body.S("shippingCarrierCode"),
                shipmentTrackingNumber = body.S("trackingNumber"), lineItems = planned.Select(p => new { lineItemId = p.Key, quantity = p.Value })
            });
            order.Fulfillments.Add(fulfillment);
            foreach (var line in Lines(order))
            {
                var shipped = Shipped(order, line.S("lineItemId"));
                line["lineItemFulfillmentStatus"] = shipped == 0 ? "NOT_STARTED" : shipped >= J.Int(line["quantity"]) ? "FULFILLED" : "IN_PROGRESS";
            }
            var statuses = Lines(order).Select(l => l.S("lineItemFulfillmentStatus")).Distinct().ToList();
            order.Json["orderFulfillmentStatus"] = statuses.Count == 1 && statuses[0] != "IN_PROGRESS" ? statuses[0] : "IN_PROGRESS";
            order.Json["lastModifiedDate"] = J.Now();
            r.Http.Response.Headers.Location = $"{r.BaseUrl}{FulfillmentPath}order/{order.Id}/shipping_fulfillment/{fulfillment.S("fulfillmentId")}";
            return Api.Empty(201);
        });

        api.On("GET", FulfillmentPath + "order/{orderId}/shipping_fulfillment", Access.User, r =>
        {
            var order = FindOrder(r);
            return Api.Json(new JsonObject { ["fulfillments"] = new JsonArray(order.Fulfillments.Select(f => f.DeepClone()).ToArray()), ["total"] = order.Fulfillments.Count });
        });

        // the seller cancels: eligible while not canceled and not shipped
        api.On("POST", "/post-order/v2/cancellation", Access.PostOrder, r =>
        {
            var body = r.Obj();
            var id = body.S("legacyOrderId") ?? throw r.Fail(400, 1701, "legacyOrderId is required.");
            var reason = body.S("cancelReason") ?? throw r.Fail(400, 1701, "cancelReason is required.");
            var order = st.Orders.FirstOrDefault(o => o.SellerId == r.Seller.UserId && (o.Json.S("legacyOrderId") == id || o.Id == id))
                ?? throw r.Fail(404, 1703, $"The seller has no order {id}.", ("legacyOrderId", id));
            var failures = new List<string>();
            if (order.Json.S("cancelStatus", "cancelState") == "CANCELED") failures.Add("ORDER_ALREADY_CANCELLED");
            if (order.Fulfillments.Count > 0) failures.Add("ORDER_SHIPPED");
            if (failures.Count > 0) return Api.Json(J.O(new { orderEligibilityResult = new { eligible = false, failureReason = failures, legacyOrderId = id } }));
            var cancelId = "5" + st.Next().ToString("D9");
            Cancel(order, J.O(new { cancelInitiator = "SELLER", cancelReason = reason, cancelRequestedDate = J.Now(), cancelRequestId = cancelId, cancelRequestState = "COMPLETED" }));
            st.Cancellations.Add(J.O(new { cancelId, orderId = order.Id, call = "create", request = body }));
            return Api.Json(J.O(new { cancelId, orderEligibilityResult = new { eligible = true, legacyOrderId = id } }));
        });

        api.On("POST", "/post-order/v2/cancellation/{cancelId}/approve", Access.PostOrder, r =>
        {
            var id = r.Route("cancelId");
            var (order, request) = st.Orders.Where(o => o.SellerId == r.Seller.UserId).SelectMany(o => Requests(o).Select(q => (o, q))).FirstOrDefault(x => x.q.S("cancelRequestId") == id);
            if (order == null) throw r.Fail(404, 1704, $"The seller has no cancellation {id}.", ("cancelId", id));
            if (request.S("cancelInitiator") != "BUYER" || request.S("cancelRequestState") != "REQUESTED")
                throw r.Fail(409, 1705, $"Cancellation {id} is not a pending buyer request ({request.S("cancelRequestState")}).", ("cancelId", id));
            Cancel(order, null);
            st.Cancellations.Add(J.O(new { cancelId = id, orderId = order.Id, call = "approve" }));
            return Api.Empty(200);
        });

        // a buyer buys a published listing (by listingId and/or sku), or with sellerUserId/sku/title/price an item that is not listed
        api.On("POST", "/__standin/purchase", Access.Open, r =>
        {
            var b = r.Obj();
            var qty = J.Int(b["quantity"]) ?? 1;
            string listingId = b.S("listingId"), sku = b.S("sku"), market = b.S("marketplaceId"), title, currency, variationId = null, listingMarket;
            if (qty < 1 || listingId == null && sku == null) throw r.Fail(400, 1, "listingId or sku, and a quantity of 1 or more, are required.");
            var matches = st.Offers.Values.Where(o => o.Status == "PUBLISHED" && (listingId ?? o.ListingId) == o.ListingId && (sku ?? o.Sku) == o.Sku && (market ?? o.Marketplace) == o.Marketplace).ToList();
            if (matches.Count > 1) throw r.Fail(400, 2, $"{matches.Count} published offers match: name the sku (and marketplaceId).");
            Seller seller;
            decimal price;
            if (matches.Count == 1)
            {
                var offer = matches[0];
                seller = st.Sellers[offer.SellerId];
                var listing = st.Listings[offer.ListingId];
                if (listing.Status != "ACTIVE" || Inventory.Quantity(st, offer) < qty)
                    throw r.Fail(409, 3, $"Listing {listing.Id} ({listing.Status}) has {Inventory.Quantity(st, offer)} unit(s) of {offer.Sku}, not {qty}.");
                var item = seller.Items[offer.Sku];
                (listingId, sku, listingMarket, variationId) = (listing.Id, offer.Sku, offer.Marketplace, offer.VariationId);
                title = seller.Groups.GetValueOrDefault(listing.GroupKey ?? "").S("title") ?? item.S("product", "title");
                price = J.Dec(offer.Data.S("pricingSummary", "price", "value")) ?? 0;
                currency = offer.Data.S("pricingSummary", "price", "currency");
                if (J.Int(item["availability"]?["shipToLocationAvailability"]?["quantity"]) is int stock) item["availability"]["shipToLocationAvailability"]["quantity"] = stock - qty;
                if (J.Int(offer.Data["availableQuantity"]) is int available) offer.Data["availableQuantity"] = available - qty;
                Inventory.RefreshSku(st, seller, sku);
            }
            else if (b.S("sellerUserId") is { } sellerId && sku != null)
            {
                seller = st.Sellers.GetValueOrDefault(sellerId) ?? throw r.Fail(404, 4, $"Unknown seller {sellerId}.");
                (listingId, title, listingMarket, currency) = (listingId ?? "11" + st.Next().ToString("D10"), b.S("title") ?? sku, market ?? seller.Marketplace, b.S("currency") ?? "EUR");
                price = J.Dec(b.S("price")) ?? throw r.Fail(400, 5, "price is required for an item that is not listed.");
            }
            else throw r.Fail(404, 6, "No published listing matches; give sellerUserId, sku, title, price and currency to buy an item that is not listed.");

            var (n, now, shipping, buyer) = (st.Next(), J.Now(), J.Dec(b.S("shippingCost")) ?? 0, b["buyer"] as JsonObject ?? []);
            var total = price * qty + shipping;
            var contact = new
            {
                fullName = buyer.S("fullName"), email = buyer.S("email"), primaryPhone = new { phoneNumber = buyer.S("phone") },
                contactAddress = new
                {
                    addressLine1 = buyer.S("addressLine1"), addressLine2 = buyer.S("addressLine2"), city = buyer.S("city"),
                    stateOrProvince = buyer.S("stateOrProvince"), postalCode = buyer.S("postalCode"), countryCode = buyer.S("countryCode")
                }
            };
            var paid = b["paid"]?.GetValue<bool>() ?? true;
            var orderId = $"{DateTime.UtcNow:yy}-{n / 100000 % 100000:D5}-{n % 100000:D5}";
            var none = Array.Empty<object>();
            var json = J.O(new
            {
                orderId, legacyOrderId = orderId, creationDate = now, lastModifiedDate = now, orderFulfillmentStatus = "NOT_STARTED",
                orderPaymentStatus = paid ? "PAID" : "PENDING", sellerId = seller.Username,
                buyer = new { username = buyer.S("username") ?? "buyer" + n, buyerRegistrationAddress = contact },
                buyerCheckoutNotes = b.S("buyerCheckoutNotes"),
                pricingSummary = new { priceSubtotal = J.Amount(price * qty, currency), deliveryCost = J.Amount(shipping, currency), total = J.Amount(total, currency) },
                paymentSummary = new
                {
                    totalDueSeller = J.Amount(total, currency), refunds = none,
                    payments = new[] { new { paymentMethod = "EBAY", paymentStatus = paid ? "PAID" : "PENDING", paymentDate = paid ? now : null, amount = J.Amount(total, currency) } }
                },
                cancelStatus = new { cancelState = "NONE_REQUESTED", cancelRequests = none },
                fulfillmentStartInstructions = new[]
                {
                    new
                    {
                        fulfillmentInstructionsType = "SHIP_TO", ebaySupportedFulfillment = false,
                        shippingStep = new { shipTo = contact, shippingServiceCode = listingMarket == "EBAY_US" ? "USPSPriority" : "DE_DHLPaket" }
                    }
                },
                lineItems = new[]
                {
                    new
                    {
                        lineItemId = "1" + st.Next().ToString("D10"), legacyItemId = listingId, legacyVariationId = variationId, sku, title, quantity = qty,
                        lineItemCost = J.Amount(price * qty, currency), deliveryCost = new { shippingCost = J.Amount(shipping, currency) },
                        appliedPromotions = none, taxes = none, ebayCollectAndRemitTaxes = none, lineItemFulfillmentStatus = "NOT_STARTED",
                        listingMarketplaceId = listingMarket, purchaseMarketplaceId = market ?? listingMarket
                    }
                },
                salesRecordReference = (n % 100000).ToString(J.Inv), ebayCollectAndRemitTax = false
            });
            st.Orders.Add(new Order { SellerId = seller.UserId, Json = json });
            return Api.Json(json.DeepClone());
        });

        api.On("POST", "/__standin/orders/{orderId}/cancel-request", Access.Open, r =>
        {
            var order = st.Orders.FirstOrDefault(o => o.Id == r.Route("orderId")) ?? throw r.Fail(404, 32100, $"Order {r.Route("orderId")} does not exist.");
            if (order.Json.S("cancelStatus", "cancelState") == "CANCELED") throw r.Fail(409, 7, "The order is already canceled.");
            var request = J.O(new
            {
                cancelInitiator = "BUYER", cancelReason = (r.Raw.Length > 0 ? r.Obj().S("reason") : null) ?? "BUYER_ASKED_CANCEL",
                cancelRequestedDate = J.Now(), cancelRequestId = "5" + st.Next().ToString("D9"), cancelRequestState = "REQUESTED"
            });
            Requests(order).Add(request);
            (order.Json["cancelStatus"]["cancelState"], order.Json["lastModifiedDate"]) = ("IN_PROGRESS", J.Now());
            var result = (JsonObject)request.DeepClone();
            result["orderId"] = order.Id;
            return Api.Json(result);
        });

        Order FindOrder(Req r) => st.Orders.FirstOrDefault(o => o.Id == r.Route("orderId") && o.SellerId == r.Seller.UserId)
            ?? throw r.Fail(404, 32100, $"Order {r.Route("orderId")} was not found.", ("orderId", r.Route("orderId")));
    }

    static DateTime? Date(Req r, string s) => s.Blank() == null ? null
        : DateTime.TryParse(s, J.Inv, DateTimeStyles.AdjustToUniversal, out var d) ? d : throw r.Fail(400, 30700, $"'{s}' is not an ISO 8601 date.");

    static IEnumerable<JsonObject> Lines(Order o) => o.Json["lineItems"].AsArray().Cast<JsonObject>();
    static JsonArray Requests(Order o) => o.Json["cancelStatus"]["cancelRequests"].AsArray();
    static int Shipped(Order o, string lineItemId) => o.Fulfillments.SelectMany(f => f["lineItems"].AsArray()).Where(l => l.S("lineItemId") == lineItemId).Sum(l => J.Int(l["quantity"]) ?? 0);

    /// <summary>getOrders' view of an order: like eBay, without the cancel requests.</summary>
    static JsonNode Summary(Order o)
    {
        var json = o.Json.DeepClone();
        json["cancelStatus"]["cancelRequests"] = new JsonArray();
        return json;
    }

    /// <summary>Cancels an order: pending buyer requests completed, payment refunded, modification date bumped.</summary>
    static void Cancel(Order o, JsonObject sellerRequest)
    {
        var now = J.Now();
        foreach (var q in Requests(o).Where(q => q.S("cancelRequestState") == "REQUESTED"))
            (q["cancelRequestState"], q["cancelCompletedDate"]) = ("COMPLETED", now);
        if (sellerRequest != null) Requests(o).Add(sellerRequest);
        o.Json["cancelStatus"]["cancelState"] = "CANCELED";
        if (o.Json.S("orderPaymentStatus") == "PAID")
        {
            o.Json["orderPaymentStatus"] = "FULLY_REFUNDED";
            o.Json["paymentSummary"]["refunds"].AsArray().Add(new JsonObject { ["amount"] = o.Json["pricingSummary"]["total"].DeepClone(), ["refundDate"] = now, ["refundStatus"] = "REFUNDED" });
        }
        o.Json["lastModifiedDate"] = now;
    }
}
