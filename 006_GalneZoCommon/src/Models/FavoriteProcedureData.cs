/*
 * Copies a FavoriteProcedure, built from its id, into plain settable properties, or starts empty
 * through the parameterless constructor.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class FavoriteProcedureData
    {
        public FavoriteProcedureData()
        {
        }
        public FavoriteProcedureData(long favoriteProcedureId)
        {
            var favoriteProcedure = new FavoriteProcedure(favoriteProcedureId);
            FavoriteProcedureId = favoriteProcedure.FavoriteProcedureId;
            OrganizationId = favoriteProcedure.OrganizationId;
            LocationId = favoriteProcedure.LocationId;
            Name = favoriteProcedure.Name;
            ProcedureCode = favoriteProcedure.ProcedureCode;
            // CustomTemplateId stays nullable, so a null on the source stays null here rather than
            // becoming zero.
            CustomTemplateId = favoriteProcedure.CustomTemplateId;
        }

        public long FavoriteProcedureId { get; set; }
        public int OrganizationId { get; set; }
        public long LocationId { get; set; }
        public string Name { get; set; }
        public string ProcedureCode { get; set; }
        public long? CustomTemplateId { get; set; }
    }
}
