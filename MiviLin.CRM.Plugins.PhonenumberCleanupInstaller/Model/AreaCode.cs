/*
 * Sends the three properties to CRM as one new new_areacode record, linking it to a new_country
 * record through CountryId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.SdkTypeProxy;

namespace MiviLin.CRM.Plugins.PhonenumberCleanupInstaller
{
    partial class AreaCode
    {
        #region Public properties
        public Guid CountryId { get; set; }
        public string Name { get; set; }
        public string Areacode { get; set; }
        #endregion

        #region Public Method
        public void UploadEntity(CrmService service)
        {
            DynamicEntity entity = new DynamicEntity("new_areacode");
            // CountryId is sent as a lookup that references the new_country entity, not as a plain
            // value.
            entity.Properties.AddRange(new Property[]{
                    new StringProperty("new_name", this.Name),
                    new StringProperty("new_areacode", this.Areacode),
                    new LookupProperty("new_countryid", new Lookup("new_country", this.CountryId))
            });
            // Nothing here looks for an existing record, so each call issues a separate Create.
            service.Create(entity);
        }
        #endregion
    }
}
