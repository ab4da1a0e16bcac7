// Stand-in for nopCommerce (Nop.Web admin): home, product, category, order and schedule task pages, and the widget zones.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Areas.Admin.Models.Orders;

namespace Nop.Web.Controllers;

[Area("Admin")]
public class HomeController(IPluginService pluginService, INotificationService notificationService) : Controller
{
    /// <summary>
    /// The admin home here lists the plugin descriptors with install controls, rather than the
    /// dashboard that nopCommerce's admin home shows.
    /// </summary>
    [Route(""), Route("Admin"), Route("Admin/Home/Index")]
    public async Task<IActionResult> Index() => View(await pluginService.GetPluginDescriptorsAsync<IPlugin>(false));

    [HttpPost("Admin/Home/Install")]
    public async Task<IActionResult> Install(string systemName, bool uninstall)
    {
        var descriptor = await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName);
        // Install or uninstall takes effect at once in this stub; nopCommerce's admin only marks
        // the plugin and applies the change after the application restarts.
        if (descriptor != null && uninstall)
            await pluginService.UninstallPluginAsync(descriptor);
        else if (descriptor != null)
            await pluginService.InstallPluginAsync(descriptor);
        notificationService.SuccessNotification($"{systemName}: installed = {descriptor?.Installed}");
        return Redirect("~/Admin");
    }
}

[Area("Admin")]
public class ProductController(IRepository<Product> products) : Controller
{
    public IActionResult List() => View(products.Table.Where(p => !p.Deleted).OrderBy(p => p.Id).ToList());

    public async Task<IActionResult> Edit(int id) => await products.GetByIdAsync(id) is { } p
        ? View(new ProductModel { Id = p.Id, Name = p.Name, Sku = p.Sku, Price = p.Price, StockQuantity = p.StockQuantity, Published = p.Published })
        : RedirectToAction("List");

    [HttpPost]
    public async Task<IActionResult> Edit(ProductModel model)
    {
        if (await products.GetByIdAsync(model.Id) is not { } product)
            return RedirectToAction("List");
        (product.Name, product.Sku, product.Price, product.StockQuantity, product.Published) = (model.Name, model.Sku, model.Price, model.StockQuantity, model.Published);
        product.UpdatedOnUtc = DateTime.UtcNow;
        await products.UpdateAsync(product);
        return RedirectToAction("Edit", new { id = model.Id });
    }
}

[Area("Admin")]
public class CategoryController(IRepository<Category> categories) : Controller
{
    public IActionResult List() => View(categories.Table.Where(c => !c.Deleted).OrderBy(c => c.Id).ToList());

    public async Task<IActionResult> Edit(int id) => await categories.GetByIdAsync(id) is { } c
        ? View(new CategoryModel { Id = c.Id, Name = c.Name, Published = c.Published })
        : RedirectToAction("List");
}

[Area("Admin")]
public class OrderController(IOrderService orderService, IOrderProcessingService orderProcessingService, IShipmentService shipmentService,
    IRepository<Order> orders, IRepository<Customer> customers, IEventPublisher eventPublisher, INotificationService notificationService) : Controller
{
    public IActionResult List() => View(orders.Table.Where(o => !o.Deleted).OrderByDescending(o => o.Id).ToList());

    public async Task<IActionResult> Edit(int id)
    {
        if (await orderService.GetOrderByIdAsync(id) is not { } order)
            return RedirectToAction("List");
        ViewBag.Items = await orderService.GetOrderItemsAsync(id);
        ViewBag.Shipments = await shipmentService.GetShipmentsByOrderIdAsync(id);
        return View(new OrderModel
        {
            Id = order.Id,
            CustomOrderNumber = order.CustomOrderNumber,
            OrderStatus = order.OrderStatus.ToString(),
            OrderStatusId = order.OrderStatusId,
            PaymentStatus = order.PaymentStatus.ToString(),
            ShippingStatus = order.ShippingStatus.ToString(),
            ShippingStatusId = order.ShippingStatusId,
            OrderTotal = order.OrderTotal,
            CustomerEmail = (await customers.GetByIdAsync(order.CustomerId))?.Email,
            CreatedOn = order.CreatedOnUtc
        });
    }

    /// <summary>Marks the order's unshipped shipment (made from the order's items when it has none) shipped, then publishes ShipmentSentEvent.</summary>
    [HttpPost]
    public async Task<IActionResult> Ship(int id, string trackingNumber)
    {
        if (await orderService.GetOrderByIdAsync(id) is not { } order)
            return RedirectToAction("List");
        var shipments = await shipmentService.GetShipmentsByOrderIdAsync(id);
        var shipment = shipments.FirstOrDefault(s => !s.ShippedDateUtc.HasValue);
        if (shipment == null && shipments.Count == 0)
        {
            shipment = new Shipment { OrderId = id, CreatedOnUtc = DateTime.UtcNow };
            await shipmentService.InsertShipmentAsync(shipment);
            foreach (var item in await orderService.GetOrderItemsAsync(id))
                await shipmentService.InsertShipmentItemAsync(new ShipmentItem { ShipmentId = shipment.Id, OrderItemId = item.Id, Quantity = item.Quantity });
        }
        if (shipment == null)
        {
            notificationService.WarningNotification("All shipments of the order are shipped already.");
            return RedirectToAction("Edit", new { id });
        }

        shipment.TrackingNumber = trackingNumber?.Trim();
        shipment.ShippedDateUtc = DateTime.UtcNow;
        await shipmentService.UpdateShipmentAsync(shipment);
        // The order is set to Shipped even when other shipments or items are still unshipped;
        // nopCommerce's shipping marks such an order as partially shipped.
        order.ShippingStatus = ShippingStatus.Shipped;
        await orderService.UpdateOrderAsync(order);
        await orderService.InsertOrderNoteAsync(new OrderNote { OrderId = id, Note = $"Shipment #{shipment.Id} has been sent", CreatedOnUtc = DateTime.UtcNow });
        await eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));
        notificationService.SuccessNotification($"Shipment #{shipment.Id} shipped.");
        return RedirectToAction("Edit", new { id });
    }

    [HttpPost]
    public async Task<IActionResult> Cancel(int id)
    {
        if (await orderService.GetOrderByIdAsync(id) is not { } order)
            return RedirectToAction("List");
        try
        {
            await orderProcessingService.CancelOrderAsync(order, false);
            notificationService.SuccessNotification($"Order #{id} cancelled.");
        }
        catch (Exception exception)
        {
            notificationService.ErrorNotification(exception.Message);
        }
        return RedirectToAction("Edit", new { id });
    }
}

[Area("Admin")]
public class ScheduleTaskController(IScheduleTaskService taskService, IScheduleTaskRunner taskRunner, INotificationService notificationService) : Controller
{
    public async Task<IActionResult> List() => View(await taskService.GetAllTasksAsync(true));

    [HttpPost]
    public async Task<IActionResult> RunNow(int id)
    {
        if (await taskService.GetTaskByIdAsync(id) is { } task)
        {
            try
            {
                await taskRunner.ExecuteAsync(task, true, true);
                notificationService.SuccessNotification($"Task '{task.Name}' has been run.");
            }
            catch (Exception exception)
            {
                notificationService.ErrorNotification(exception.Message);
            }
        }
        return RedirectToAction("List");
    }
}

/// <summary>Model of a rendered widget zone.</summary>
public record WidgetZoneModel(string WidgetZone, object AdditionalData, IList<Type> Components);

/// <summary>Renders a widget zone: the view components of the installed, active widget plugins that list the zone.</summary>
public class WidgetViewComponent(IPluginService pluginService, WidgetSettings widgetSettings) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        var components = new List<Type>();
        foreach (var descriptor in await pluginService.GetPluginDescriptorsAsync<IWidgetPlugin>())
        {
            if (!widgetSettings.ActiveWidgetSystemNames.Contains(descriptor.SystemName, StringComparer.OrdinalIgnoreCase))
                continue;
            var plugin = descriptor.Instance<IWidgetPlugin>();
            if ((await plugin.GetWidgetZonesAsync()).Contains(widgetZone, StringComparer.OrdinalIgnoreCase) && plugin.GetWidgetViewComponent(widgetZone) is { } type)
                components.Add(type);
        }
        return View(new WidgetZoneModel(widgetZone, additionalData, components));
    }
}
