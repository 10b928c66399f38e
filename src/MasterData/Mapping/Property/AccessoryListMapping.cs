/*
 * Sets up the accessory-list mapping rows. The description column goes through a multistring row.
 * The created and last-change columns go through user-and-date rows, each pairing a composite
 * column with its date and user columns.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public class AccessoryListMapping : MappingBase
    {
        public AccessoryListMapping()
        {
            // Rows are appended in this order to the list inherited from MappingBase.
            _mappingRows.Add(new MultistringMappingRow(Cpm.AccessoryList.Description, 
                Core.Props.FLEX_PROPERTY.T99RM_DESCRIPTION));
            _mappingRows.Add(new UserAndDateMappingRow(Cpm.AccessoryList.Created, 
                Cpm.AccessoryList.CreatedDate, Cpm.AccessoryList.CreatedUser, 
                Core.Props.FLEX_PROPERTY.T99RM_CREATED_USER, Core.Props.FLEX_PROPERTY.T99RM_CREATED_DATE));
            _mappingRows.Add(new UserAndDateMappingRow(Cpm.AccessoryList.LastChange, 
                Cpm.AccessoryList.LastChangeDate, Cpm.AccessoryList.LastChangeUser, 
                Core.Props.FLEX_PROPERTY.T99RM_CHANGED_USER, Core.Props.FLEX_PROPERTY.T99RM_XCHANGED_DATE));
        }
    }
}
