// Stand-in for nopCommerce (Nop.Web.Framework.Models): model bases (records) and grid paging state.
namespace Nop.Web.Framework.Models;

public record BaseNopModel
{
    public Dictionary<string, string> CustomProperties { get; set; } = new();
}

public record BaseNopEntityModel : BaseNopModel
{
    public virtual int Id { get; set; }
}

/// <summary>Paging state posted by the admin grid (DataTables: draw, start, length).</summary>
public record BaseSearchModel : BaseNopModel
{
    public int Page => Length > 0 ? Start / Length + 1 : 1;
    public int PageSize => Length > 0 ? Length : int.MaxValue;
    public string AvailablePageSizes { get; set; }
    public string Draw { get; set; }
    public int Start { get; set; }
    public int Length { get; set; }

    public void SetGridPageSize()
    {
        Length = 15;
        AvailablePageSizes = "7, 15, 20, 50, 100";
    }
}

public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
{
    public IEnumerable<T> Data { get; set; }
    public string Draw { get; set; }
    public int RecordsFiltered { get; set; }
    public int RecordsTotal { get; set; }
}
