/*
 * Copies a CustomTemplateOrder, built from its id, into plain properties, or starts empty through
 * the parameterless constructor. The template value becomes text and CustomTemplateId stays
 * nullable.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class CustomTemplateOrderData
    {
        public CustomTemplateOrderData()
        {
        }
        public CustomTemplateOrderData(long customTemplateOrderId)
        {
            var customTemplateOrder = new CustomTemplateOrder(customTemplateOrderId);
            CustomTemplateOrderId = customTemplateOrder.CustomTemplateOrderId;
            OrganizationId = customTemplateOrder.OrganizationId;
            LocationId = customTemplateOrder.LocationId;
            // Template is kept as ToString text, not as the source type.
            Template = customTemplateOrder.Template.ToString();
            CustomTemplateId = customTemplateOrder.CustomTemplateId;
            Name = customTemplateOrder.Name;
            CustomOrder = customTemplateOrder.CustomOrder;
        }

        public long CustomTemplateOrderId { get; set; }
        public int OrganizationId { get; set; }
        public long LocationId { get; set; }
        public string Template { get; set; }
        public long? CustomTemplateId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// This constructor assigns CustomOrder as is and makes no copy of the array itself.
        /// </summary>
        public int[] CustomOrder { get; set; }
    }
}
