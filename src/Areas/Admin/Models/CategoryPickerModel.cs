/*
 * Holds what a category picker needs to render for one account. It names two form inputs, one for
 * the chosen value and one for its display name, and adds the current value, name, placeholder and
 * search text.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models
{
    /// <summary>
    /// Represents category picker model
    /// </summary>
    public record CategoryPickerModel : BaseNopModel
    {
        #region Properties

        public int AccountId { get; set; }

        public string InputName { get; set; }

        public string InputId { get; set; }

        /// <summary>
        /// This input is paired with InputName so that the name and the value are posted as
        /// separate fields.
        /// </summary>
        public string NameInputName { get; set; }

        public string NameInputId { get; set; }

        public string Value { get; set; }

        public string Name { get; set; }

        public string Placeholder { get; set; }

        public string SearchText { get; set; }

        #endregion
    }
}
