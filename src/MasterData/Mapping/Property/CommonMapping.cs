/*
 * Builds the mapping rows shared by parts, in this order: revision, status, class, part name,
 * note, created and last-change user and date, last-checked modification date, ERP number, and
 * free properties.
 */
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class CommonMapping : MappingBase
    {
        public CommonMapping()
        {
            // simple 
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_REVISION));
            _mappingRows.Add(new StatusMappingRow());
            _mappingRows.Add(new PropertyMappingRow(FLEX_PROPERTY.T99RM_CLASS));
            // This virtual hook is called from the constructor, so a subclass override runs before
            // the subclass's constructor body and decides which part-name row is added.
            MapPartname();
            // The part note column fills the description property.
            _mappingRows.Add(new MultistringMappingRow(Cpm.Part.Note, FLEX_PROPERTY.T99RM_DESCRIPTION));
            
            // created /last change
            _mappingRows.Add(new UserAndDateMappingRow(Cpm.Part.Created, Cpm.Part.CreatedDate, Cpm.Part.CreatedUser,
                FLEX_PROPERTY.T99RM_CREATED_DATE, FLEX_PROPERTY.T99RM_CREATED_USER));
            _mappingRows.Add(new UserAndDateMappingRow(Cpm.Part.LastChange, Cpm.Part.LastChangeDate,
                Cpm.Part.LastChangeUser, FLEX_PROPERTY.T99RM_XCHANGED_DATE, FLEX_PROPERTY.T99RM_CHANGED_USER));
            // This row also targets the changed-date property, which the row above already maps.
            _mappingRows.Add(new LastModifiedDateMappingRow(Hpd.Part.LastCheckedModifiedDate, FLEX_PROPERTY.T99RM_XCHANGED_DATE));

            _mappingRows.Add(new SimpleStringMappingRow(Cpm.Part.ErpNumber, FLEX_PROPERTY.T99RM_ERP_NUMBER));
            _mappingRows.Add(new FreePropertyMappingRow());
        }

        protected virtual void MapPartname()
        {
            _mappingRows.Add(new PartnameMappingRow(false));
        }
    }
}
