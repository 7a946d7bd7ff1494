/*
 * Checks the match keys that the MatchName plugin writes on contacts, accounts and leads. Each
 * test runs the plugin through the base class's Run for one message and entity, passing the given
 * properties as the target, and reads the key back from the returned entity. Keys come out in
 * lower case, with spaces, accents, bracketed parts and legal forms removed. On Update, a field
 * missing from the target is read from the stored record.
 */
using System;
using System.Threading;
using Microsoft.Crm.Sdk;
using MiviLin.CRM.Plugins;
using Xunit;

namespace MiviLin.Tests.Crm
{
    [Collection("CRM stand-in")]
    public class MatchNamePluginTests : CrmTestData
    {
        [Fact]
        public void CreateContactWritesMatchNameWithoutBracketsAndAccents()
        {
            DynamicEntity contact = Run(new MatchNamePlugin(), "Create", "contact",
                new StringProperty("firstname", "José"), new StringProperty("lastname", "Peeters (sales)"));

            // "José" becomes "jose" and "Peeters (sales)" becomes "peeters", because the bracketed
            // part is dropped with its content; then both are joined.
            Assert.Equal("josepeeters", contact.Properties["new_matchname"]);
        }

        [Fact]
        public void ClosingBracketBeforeTheOnlyOpeningOneEnds()
        {
            DynamicEntity unmatched = null;
            // These brackets form no pair, so only the bracket characters go and the words stay.
            // The background thread and the ten-second Join turn a run that never returns into a
            // failed assertion.
            Thread thread = new Thread(() => unmatched = Run(new MatchNamePlugin(), "Create", "account", new StringProperty("name", "Dupont) en Zonen (Gent"))) { IsBackground = true };
            thread.Start();
            Assert.True(thread.Join(10000));
            Assert.Equal("dupontenzonengent", unmatched.Properties["new_matchname"]);
        }

        [Fact]
        public void AccountNameLosesLegalFormSuffix()
        {
            DynamicEntity account = Run(new MatchNamePlugin(), "Create", "account", new StringProperty("name", "Brouwerij Van Eecke BVBA"));

            // The trailing "BVBA" counts as a legal form and is cut, as the leading "NV" is for
            // the lead's company below.
            Assert.Equal("brouwerijvaneecke", account.Properties["new_matchname"]);
        }

        [Fact]
        public void LeadGetsMatchContactAndMatchCompany()
        {
            DynamicEntity lead = Run(new MatchNamePlugin(), "Create", "lead", new StringProperty("firstname", "Anna"),
                new StringProperty("lastname", "Janssens"), new StringProperty("companyname", "NV Bakkerij Dupont"));

            Assert.Equal("annajanssens", lead.Properties["new_matchcontact"]);
            Assert.Equal("bakkerijdupont", lead.Properties["new_matchcompany"]);

            lead = Run(new MatchNamePlugin(), "Create", "lead", new StringProperty("firstname", "Anna"), new StringProperty("lastname", "Janssens"));

            // Without a company name, the company key is still written, as an empty string.
            Assert.Equal("", lead.Properties["new_matchcompany"]);
        }

        [Fact]
        public void UpdateReadsMissingFieldFromStoredRecord()
        {
            // Store saves the contact and returns its id, which the Update target carries as its
            // key, so the first name can only come from the stored record.
            Guid id = Store("contact", new StringProperty("firstname", "José"), new StringProperty("lastname", "Peeters"));

            DynamicEntity contact = Run(new MatchNamePlugin(), "Update", "contact",
                new KeyProperty("contactid", new Key(id)), new StringProperty("lastname", "Maes"));

            Assert.Equal("josemaes", contact.Properties["new_matchname"]);
        }

        [Fact]
        public void MissingTargetOrOtherEntityFails()
        {
            Assert.Throws<InvalidPluginExecutionException>(() => new MatchNamePlugin().Execute(new CrmStandIn.PluginExecutionContext("Create", 10, null)));
            // The plugin handles contact, account and lead only, so any other entity fails just as
            // a context with no target does.
            Assert.Throws<InvalidPluginExecutionException>(() => Run(new MatchNamePlugin(), "Create", "new_country", new StringProperty("new_name", "Belgium")));
        }
    }
}
