/*
 * Installs a phone-number cleanup plugin into a CRM organization from a console program. It builds
 * two custom entities, a country entity and an area-code entity linked to it, and publishes them.
 * It then fills them with records loaded by Country and AreaCode, and hands a generated
 * registration file to the external PluginRegistration.exe tool. Main sets the shared static
 * service fields first, and the later steps depend on them and on running in this order: create,
 * publish, populate, register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using Microsoft.Crm.Sdk;
using System.Web.Services.Protocols;
using Microsoft.Crm.Sdk.Metadata;
using Microsoft.Crm.Sdk.Query;
using Microsoft.Crm.Sdk.Utility;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.SdkTypeProxy.Metadata;

namespace MiviLin.CRM.Plugins.PhonenumberCleanupInstaller
{
    /// <summary>
    /// Console entry point; every member is static and shares the three service fields below.
    /// </summary>
    internal class PhonenumberCleanupInstaller
    {
        /// <summary>
        /// Locale ID passed to every label created here, so all display names and descriptions
        /// exist in this one language only.
        /// </summary>
        private const int LANGCODE_ENGLISH_UNITEDSTATES = 1033;

        /// <summary>
        /// Data service used for saving records and for the publish request; Main assigns it before
        /// any other method runs.
        /// </summary>
        static CrmService m_service;
        /// <summary>
        /// Metadata service used for the entity, attribute and relationship creation requests.
        /// </summary>
        static MetadataService m_metadataService;
        static CrmServiceWrapper m_serviceWrapper;

        /// <summary>
        /// Runs the install steps one after another, so a failure in any step skips all later ones.
        /// Errors are only written to the console; nothing is rethrown.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("Creating services");
                m_serviceWrapper = new CrmServiceWrapper();
                m_metadataService = m_serviceWrapper.MetaDataService;
                m_service = m_serviceWrapper.Service;

                Console.WriteLine("Creating new entities (countries and areacodes");
                createNewEntities();
                Console.WriteLine("Adding the records to the newly created entities");
                populateNewEntities();

                Console.WriteLine("Start plugin registration");
                registerPlugin();
            }
            catch (SoapException e)
            {
                // A SOAP fault carries the server's error details in Detail, which the exception
                // text alone does not show, so that XML is printed first.
                Console.WriteLine(e.Detail.InnerXml);
                Console.WriteLine(e);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);

            }
        }

        /// <summary>
        /// Connection-file template for the registration tool. The placeholders are {0} server, {1}
        /// domain and {2} user name. The Label value must match the /cl: argument that
        /// registerPlugin passes to the tool.
        /// </summary>
        static string m_connections = @"<?xml version=""1.0""?>
                    <ArrayOfCrmConnection xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
                      <CrmConnection>
                        <Label>PluginDeployment</Label>
                        <DiscoveryServerName>{0}</DiscoveryServerName>
                        <DiscoveryServerPort xsi:nil=""true"" />
                        <UserDomain>{1}</UserDomain>
                        <UserName>{2}</UserName>
                      </CrmConnection>
                    </ArrayOfCrmConnection>";
        /// <summary>
        /// Registration-file template with placeholders {0} server, {1} organization, {2} domain
        /// and {3} user name. It declares one plugin type with six steps: Create and Update on
        /// contact, account and lead, all with Mode 0 and Stage 10.
        /// </summary>
        static string m_pluginregistrationxml = @"<Register LogFile=""Plug-in Registration Log.txt"" Server=""{0}"" Org=""{1}"" Domain=""{2}"" UserName=""{3}"">
                <Solution SourceType=""0"" Assembly=""MiviLin.CRM.Plugins.PhonenumberCleanup.dll"" Id=""1dbbba20-d9df-46bd-9d12-12daf4c647ac"">
                  <PluginTypes>
                    <Plugin TypeName=""Mivilin.CRM.Plugins.PhonenumberCleanup.PhonenumberCleanup"" FriendlyName=""fd8539c7-60a1-426e-8b5c-b9bff3c07432"" Id=""53ed9f9d-6e55-46ad-90f1-965b3cbf27e4"">
                      <Steps>
                        <Step PluginTypeName=""Mivilin.CRM.Plugins.PhonenumberCleanup.PhonenumberCleanup"" PluginTypeFriendlyName=""fd8539c7-60a1-426e-8b5c-b9bff3c07432"" CustomConfiguration="""" SecureConfiguration="""" Description=""Create of contact in Parent Pipeline"" FilteringAttributes="""" ImpersonatingUserId="""" InvocationSource=""0"" MessageName=""Create"" Mode=""0"" PrimaryEntityName=""contact"" SecondaryEntityName=""none"" Stage=""10"" SupportedDeployment=""0"" Rank=""1"" Id=""6c05ec4a-9fa6-de11-9093-005056bd3ea9"">
                          <Images /> 
                        </Step>
                        <Step PluginTypeName=""Mivilin.CRM.Plugins.PhonenumberCleanup.PhonenumberCleanup"" PluginTypeFriendlyName=""fd8539c7-60a1-426e-8b5c-b9bff3c07432"" CustomConfiguration="""" SecureConfiguration="""" Description=""Create of account in Parent Pipeline"" FilteringAttributes="""" ImpersonatingUserId="""" InvocationSource=""0"" MessageName=""Create"" Mode=""0"" PrimaryEntityName=""account"" SecondaryEntityName=""none"" Stage=""10"" SupportedDeployment=""0"" Rank=""1"" Id=""6b05ec4a-9fa6-de11-9093-005056bd3ea9"">
                          <Images /> 
                        </Step>
                        <Step PluginTypeName=""Mivilin.CRM.Plugins.PhonenumberCleanup.PhonenumberCleanup"" PluginTypeFriendlyName=""fd8539c7-60a1-426e-8b5c-b9bff3c07432"" CustomConfiguration="""" SecureConfiguration="""" Description=""Update of account in Parent Pipeline"" FilteringAttributes="""" ImpersonatingUserId="""" InvocationSource=""0"" MessageName=""Update"" Mode=""0"" PrimaryEntityName=""account"" SecondaryEntityName=""none"" Stage=""10"" SupportedDeployment=""0"" Rank=""1"" Id=""17b1f95a-a1a6-de11-9093-005056bd3ea9"">
                          <Images /> 
                        </Step> 
                        <Step PluginTypeName=""Mivilin.CRM.Plugins.PhonenumberCleanup.PhonenumberCleanup"" PluginTypeFriendlyName=""fd8539c7-60a1-426e-8b5c-b9bff3c07432"" CustomConfiguration="""" SecureConfiguration="""" Description=""Update of contact in Parent Pipeline"" FilteringAttributes="""" ImpersonatingUserId="""" InvocationSource=""0"" MessageName=""Update"" Mode=""0"" PrimaryEntityName=""contact"" SecondaryEntityName=""none"" Stage=""10"" SupportedDeployment=""0"" Rank=""1"" Id=""03b069bf-a8a6-de11-9093-005056bd3ea9"">
                          <Images /> 
                        </Step>
                        <Step PluginTypeName=""Mivilin.CRM.Plugins.PhonenumberCleanup.PhonenumberCleanup"" PluginTypeFriendlyName=""fd8539c7-60a1-426e-8b5c-b9bff3c07432"" CustomConfiguration="""" SecureConfiguration="""" Description=""Update of lead in Parent Pipeline"" FilteringAttributes="""" ImpersonatingUserId="""" InvocationSource=""0"" MessageName=""Update"" Mode=""0"" PrimaryEntityName=""lead"" SecondaryEntityName=""none"" Stage=""10"" SupportedDeployment=""0"" Rank=""1"" Id=""7b5fabc9-a8a6-de11-9093-005056bd3ea9"">
                          <Images /> 
                        </Step>
                        <Step PluginTypeName=""Mivilin.CRM.Plugins.PhonenumberCleanup.PhonenumberCleanup"" PluginTypeFriendlyName=""fd8539c7-60a1-426e-8b5c-b9bff3c07432"" CustomConfiguration="""" SecureConfiguration="""" Description=""Create of lead in Parent Pipeline"" FilteringAttributes="""" ImpersonatingUserId="""" InvocationSource=""0"" MessageName=""Create"" Mode=""0"" PrimaryEntityName=""lead"" SecondaryEntityName=""none"" Stage=""10"" SupportedDeployment=""0"" Rank=""1"" Id=""793291da-a8a6-de11-9093-005056bd3ea9"">
                          <Images /> 
                        </Step>
                      </Steps>
                    </Plugin>
                  </PluginTypes>
                </Solution>
              </Register>";

        /// <summary>
        /// Fills both templates from the stored configuration, writes them to disk and launches the
        /// registration tool on them.
        /// </summary>
        private static void registerPlugin()
        {
            // Supplies the URL, organization instance, domain and user name that fill every
            // placeholder.
            CrmConfiguration config = CrmConfiguration.Load();

            // The formatted text replaces the template in the static field, so the argument order
            // has to follow the placeholder numbers in each template.
            m_pluginregistrationxml = string.Format(m_pluginregistrationxml, config.Url, config.Instance, config.Domain, config.Username);
            m_connections = string.Format(m_connections, config.Url, config.Domain, config.Username);
            // Both files are written with relative names, so they land in the current working
            // directory. The tool arguments below refer to them by the same names, so a name
            // changed in one place must be changed in the other.
            StreamWriter writer = new StreamWriter("MatchNameConnection.config");
            writer.Write(m_connections);
            writer.Flush();
            writer.Close();
            writer = new StreamWriter("MatchNameReg.xml");
            writer.Write(m_pluginregistrationxml);
            writer.Flush();
            writer.Close();
            // Imports the registration file through the PluginDeployment connection into the
            // organization read from the configuration.
            ProcessStartInfo info =
            new ProcessStartInfo("PluginRegistration.exe",
                                  "/c:MatchNameConnection.config /f:MatchNameReg.xml /cl:PluginDeployment /op:import /n:false /org:" + config.Instance);
            // The tool is started and not awaited, so Main can finish while registration is still
            // running; the tool's results go to the LogFile named in the Register element.
            Process.Start(info);
        }

        /// <summary>
        /// Country is created before area code because the area-code relationship references
        /// new_country. Publishing afterwards makes both entities usable before populateNewEntities
        /// saves records into them.
        /// </summary>
        private static void createNewEntities()
        {
            createCountryEntity();
            createAreaCodeEntity();

            PublishAllXmlRequest request = new PublishAllXmlRequest();
            m_service.Execute(request);
        }

        /// <summary>
        /// Loaded country and area-code records reference each other by their loaded Ids, while the
        /// saved records get new Ids on the server, so area codes are relinked between the two
        /// uploads.
        /// </summary>
        private static void populateNewEntities()
        {
            // The metadata of the new entities must already be published before
            // records can be saved into them.
            List<Country> countries = Country.Load();
            countries.ForEach(country => country.UploadEntity(m_service));

            // Maps each loaded country Id to its newId, read only after every country has been
            // uploaded. Two countries with the same Id make ToDictionary throw.
            Dictionary<Guid, Guid> mapper = countries.ToDictionary(c => c.Id, c => c.newId);
            List<AreaCode> areacodes = AreaCode.Load();
            // Swaps each area code's country Id for the saved country's new Id. An area code whose
            // country is not in the list throws KeyNotFoundException before any area code is
            // uploaded.
            areacodes.ForEach(area => area.CountryId = mapper[area.CountryId]);
            areacodes.ForEach(area => area.UploadEntity(m_service));
        }

        /// <summary>
        /// Creates the area-code entity in three requests: the entity with its primary name, the
        /// area-code text field, and the lookup to country. The relationship goes last because it
        /// needs the entity to exist already.
        /// </summary>
        private static void createAreaCodeEntity()
        {
            StringAttributeMetadata name = getStringAttribute("new_name", "Name", "Stores the areacode name",
                                                                           100, AttributeRequiredLevel.Required);

            // One country to many area codes. Every cascade is set to Cascade, so deleting,
            // assigning, sharing or reparenting a country does the same to its area codes.
            OneToManyMetadata onetomanymetadata = new OneToManyMetadata()
            {
                ReferencedEntity = "new_country",
                ReferencingEntity = "new_areacode",
                SchemaName = "new_countryid",
                AssociatedMenuBehavior = new CrmAssociatedMenuBehavior() { Value = AssociatedMenuBehavior.UseLabel },
                AssociatedMenuGroup = new CrmAssociatedMenuGroup(AssociatedMenuGroup.Details),
                AssociatedMenuLabel = CrmServiceUtility.CreateSingleLabel("AreaCode", LANGCODE_ENGLISH_UNITEDSTATES),
                AssociatedMenuOrder = new CrmNumber(10000),
                CascadeAssign = new CrmCascadeType(CascadeType.Cascade),
                CascadeDelete = new CrmCascadeType(CascadeType.Cascade),
                CascadeReparent = new CrmCascadeType(CascadeType.Cascade),
                CascadeShare = new CrmCascadeType(CascadeType.Cascade),
                CascadeUnshare = new CrmCascadeType(CascadeType.Cascade)
            };

            // User-owned, so each area-code record has an owner user.
            EntityMetadata entitymetadata = new EntityMetadata
            {
                OwnershipType = new CrmOwnershipTypes(OwnershipTypes.UserOwned),
                Description = CrmServiceUtility.CreateSingleLabel("Stores the area codes which help in the phone cleanup plugin by MiviLin", LANGCODE_ENGLISH_UNITEDSTATES),
                DisplayName = CrmServiceUtility.CreateSingleLabel("AreaCode", LANGCODE_ENGLISH_UNITEDSTATES),
                DisplayCollectionName = CrmServiceUtility.CreateSingleLabel("AreaCodes", LANGCODE_ENGLISH_UNITEDSTATES),
                SchemaName = "new_areacode"
            };

            // The 100-character required name field becomes the entity's primary attribute; notes
            // and activities are turned off.
            CreateEntityRequest createEntityRequest = new CreateEntityRequest()
            {
                PrimaryAttribute = name,
                Entity = entitymetadata,
                HasActivities = false,
                HasNotes = false
            };

            m_metadataService.Execute(createEntityRequest);

            // The area code text itself, limited to 7 characters and only recommended, so a record
            // can be saved without it.
            CreateAttributeRequest createareacoderequest = new CreateAttributeRequest() { EntityName = "new_areacode", Attribute = getStringAttribute("new_areacode", "Area Code", "The area code in the country", 7, AttributeRequiredLevel.Recommended) };
            m_metadataService.Execute(createareacoderequest);

            // The lookup's SchemaName matches the relationship's SchemaName, new_countryid, which
            // is the field that populated area codes link through.
            m_metadataService.Execute(new CreateOneToManyRequest()
            {
                Lookup = new LookupAttributeMetadata()
                {
                    SchemaName = "new_countryid",
                    AttributeType = new CrmAttributeType() { Value = AttributeType.Lookup },
                    DisplayName = CrmServiceUtility.CreateSingleLabel("Country", LANGCODE_ENGLISH_UNITEDSTATES),
                    RequiredLevel = new CrmAttributeRequiredLevel(AttributeRequiredLevel.Recommended),
                    Description = CrmServiceUtility.CreateSingleLabel("Country", LANGCODE_ENGLISH_UNITEDSTATES)
                },
                OneToManyRelationship = onetomanymetadata
            });
        }

        /// <summary>
        /// Creates the country entity, then adds its telephone-prefix field once the entity exists.
        /// </summary>
        private static void createCountryEntity()
        {
            StringAttributeMetadata name = getStringAttribute("new_name", "English Name", "Stores the english short name of the country",
                                                                                 100, AttributeRequiredLevel.Required);


            // Same ownership and label setup as the area-code entity, under the schema name
            // new_country.
            EntityMetadata entitymetadata = new EntityMetadata
            {
                OwnershipType = new CrmOwnershipTypes(OwnershipTypes.UserOwned),
                Description = CrmServiceUtility.CreateSingleLabel("Stores the Countries which help in the phone cleanup plugin by MiviLin", LANGCODE_ENGLISH_UNITEDSTATES),
                DisplayName = CrmServiceUtility.CreateSingleLabel("Country", LANGCODE_ENGLISH_UNITEDSTATES),
                DisplayCollectionName = CrmServiceUtility.CreateSingleLabel("Countries", LANGCODE_ENGLISH_UNITEDSTATES),
                SchemaName = "new_country"
            };

            CreateEntityRequest createEntityRequest = new CreateEntityRequest()
            {
                PrimaryAttribute = name,
                Entity = entitymetadata,
                HasActivities = false,
                HasNotes = false
            };

            m_metadataService.Execute(createEntityRequest);

            // Telephone prefix text, at most 5 characters and recommended, not required.
            CreateAttributeRequest createcountryprefixrequest = new CreateAttributeRequest() { EntityName = "new_country", Attribute = getStringAttribute("new_telephoneprefix", "Telephone prefix", "The telephone prefix of the country", 5, AttributeRequiredLevel.Recommended) };
            m_metadataService.Execute(createcountryprefixrequest);
        }

        /// <summary>
        /// Builds a string attribute definition: schema name, labels in the single locale, required
        /// level, and a maximum length of length characters. For example, 7 gives a field of up to
        /// seven characters.
        /// </summary>
        static StringAttributeMetadata getStringAttribute(string name, string displayname, string description, int length, AttributeRequiredLevel requiredLevel)
        {
            StringAttributeMetadata attribute = new StringAttributeMetadata();
            attribute.SchemaName = name;
            attribute.DisplayName = CrmServiceUtility.CreateSingleLabel(displayname, LANGCODE_ENGLISH_UNITEDSTATES);
            attribute.RequiredLevel = new CrmAttributeRequiredLevel() { Value = requiredLevel };
            attribute.Description = CrmServiceUtility.CreateSingleLabel(description, LANGCODE_ENGLISH_UNITEDSTATES);
            attribute.AttributeType = new CrmAttributeType(AttributeType.String);
            attribute.MaxLength = new CrmNumber(length);
            return attribute;
        }

        /// <summary>
        /// Builds an integer attribute definition whose allowed range runs from minvalue to
        /// maxvalue, with labels in the same single locale.
        /// </summary>
        static IntegerAttributeMetadata getIntAttribute(string name, string displayname, string description, int minvalue, int maxvalue, AttributeRequiredLevel requiredLevel)
        {
            IntegerAttributeMetadata attribute = new IntegerAttributeMetadata();
            attribute.SchemaName = name;
            attribute.DisplayName = CrmServiceUtility.CreateSingleLabel(displayname, LANGCODE_ENGLISH_UNITEDSTATES);
            attribute.RequiredLevel = new CrmAttributeRequiredLevel() { Value = requiredLevel };
            attribute.Description = CrmServiceUtility.CreateSingleLabel(description, LANGCODE_ENGLISH_UNITEDSTATES);
            attribute.MinValue = new CrmNumber(minvalue);
            attribute.MaxValue = new CrmNumber(maxvalue);
            return attribute;
        }
    }
}
