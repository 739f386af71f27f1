/*
 * Checks CRMDataProvider against the in-memory organization service, with the static signed-in
 * client and options standing in for the desktop host. Each test seeds records through Add or the
 * Lead and SignIn helpers, then calls Provider, which points the signed-in client at the store
 * before building the provider. Theories run once through each proxy property of the connection.
 * Saved phone calls are read back with Call and their parties with Party.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Crm.UnifiedServiceDesk.Dynamics;
using Microsoft.Uii.AifServices;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Stubs;
using Xunit;

// The host's connection and options are statics shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CRMDataProviderTests
{
    private const string DefaultWrapUp = "Auto activity created when the call ends & before wrap starts in the connector";
    private readonly InMemoryOrganizationService service = new InMemoryOrganizationService();
    private readonly Guid agent;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with an empty store and
    /// cleared options, signed in as the agent Sam.
    /// </summary>
    public CRMDataProviderTests()
    {
        Utility.Options.Clear();
        agent = SignIn(("firstname", "Sam"));
    }

    /// <summary>
    /// The client is static, so it is set again for each provider; online chooses which proxy
    /// property holds the store.
    /// </summary>
    private CRMDataProvider.CRMDataProvider Provider(bool online = false)
    {
        AifServiceBase.SignedInClient = new CrmServiceClient(service, online);
        return new CRMDataProvider.CRMDataProvider();
    }

    /// <summary>
    /// Creates straight in the store, so created records get the id and fullname that the store
    /// fills in.
    /// </summary>
    private Guid Add(string entityName, params (string Name, object Value)[] fields)
    {
        var entity = new Entity(entityName);
        foreach (var field in fields)
            entity[field.Name] = field.Value;
        return service.Create(entity);
    }

    /// <summary>
    /// Makes the new user the caller that WhoAmI reports; a second SignIn replaces the
    /// constructor's agent.
    /// </summary>
    private Guid SignIn(params (string, object)[] fields) => service.CallerId = Add("systemuser", fields);

    private Guid Lead(string firstName, string lastName, string phone) =>
        Add("lead", ("firstname", firstName), ("lastname", lastName), ("telephone1", phone));

    /// <summary>
    /// Each test gives its calls distinct durations, because Single throws when none or several
    /// match. Every saved call is also expected to carry statecode 1 and statuscode 4.
    /// </summary>
    private Entity Call(int duration)
    {
        var request = new RetrieveMultipleRequest { Query = new FetchExpression("<fetch><entity name='phonecall'><all-attributes /></entity></fetch>") };
        var calls = ((RetrieveMultipleResponse)service.Execute(request)).EntityCollection.Entities;
        Entity call = calls.Single(c => (int)c["actualdurationminutes"] == duration);
        Assert.Equal(1, call.GetAttributeValue<OptionSetValue>("statecode").Value);
        Assert.Equal(4, call.GetAttributeValue<OptionSetValue>("statuscode").Value);
        return call;
    }

    /// <summary>
    /// Party lists are expected as Entity[] holding exactly one activityparty, whose partyid is
    /// returned.
    /// </summary>
    private static EntityReference Party(Entity call, string field) => ((Entity[])call[field]).Single().GetAttributeValue<EntityReference>("partyid");

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void GetMatchedRecordsNamesLeadsByFullnameAndAccountsByName(bool online)
    {
        Guid lead = Lead("Ana", "Lopez", "555");
        Guid account = Add("account", ("name", "Contoso"), ("telephone1", "555"));
        Add("account", ("name", "Fabrikam"), ("telephone1", "556"));
        // Both queries filter on telephone1 = 555, so Fabrikam at 556 drops out and only the asked
        // column becomes each id's value.
        string Fetch(string entity, string column) => "<fetch><entity name='" + entity + "'><attribute name='" + column +
            "' /><filter><condition attribute='telephone1' operator='eq' value='555' /></filter></entity></fetch>";

        var provider = Provider(online);

        // Ana Lopez's fullname comes from the store, which joins first and last name on create.
        Assert.Equal(new Dictionary<string, string> { [lead.ToString()] = "Ana Lopez" }, provider.GetMatchedRecords(Fetch("lead", "fullname")));
        Assert.Equal(new Dictionary<string, string> { [account.ToString()] = "Contoso" }, provider.GetMatchedRecords(Fetch("account", "name")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void GetContactsReturnsTheLeadsWithThePhoneByName(bool online)
    {
        Lead("Zoe", "Adams", "555");
        Guid ana = Lead("Ana", "Lopez", "555");
        Lead("Bob", "Brown", "556");

        var leads = Provider(online).GetContacts("555", null, null);

        // Zoe was added first yet comes second, so the leads are expected ordered by name; Bob's
        // 556 does not match.
        Assert.Equal(new[] { "Ana Lopez", "Zoe Adams" }, leads.Select(l => l.FullName));
        Assert.Equal(ana, leads[0].Id);
        Assert.All(leads, l => Assert.Equal("555", l.Phone));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CreateContactSplitsOffTheLastWordAsLastname(bool online)
    {
        var provider = Provider(online);

        // The surrounding spaces are expected to go and only the last word to become lastname; a
        // one-word name like Cher gets a lastname and no firstname.
        Entity contact = service.Retrieve("contact", provider.CreateContact(" Ana Maria Lopez ", "555"), new ColumnSet(true));
        Entity single = service.Retrieve("contact", provider.CreateContact("Cher", "556"), new ColumnSet(true));

        Assert.Equal(("Ana Maria", "Lopez", "555"), ((string)contact["firstname"], (string)contact["lastname"], (string)contact["telephone1"]));
        Assert.Equal("Cher", single["lastname"]);
        Assert.False(single.Contains("firstname"));
    }

    [Fact]
    public void SaveActivityForAPartySwapsPartiesWhenOutgoingAndDefaultsTheWrapUp()
    {
        Guid lead = Lead("Ana", "Lopez", "555");
        var provider = Provider();

        // Outgoing runs from the agent to the lead, incoming the other way. The incoming call's
        // empty description is expected to become DefaultWrapUp, and Guid.Empty to leave the to
        // list empty.
        provider.saveActivity(lead, "lead", "555", 4, true, "Callback promised");
        provider.saveActivity(lead, "lead", "555", 2, false, "");
        provider.saveActivity(Guid.Empty, "lead", "556", 1, true, null);

        Entity outgoing = Call(4), incoming = Call(2);
        Assert.Equal(("Auto activity for 555", true, "Callback promised"), ((string)outgoing["subject"], (bool)outgoing["directioncode"], (string)outgoing["description"]));
        Assert.Equal(("systemuser", agent, "lead", lead), (Party(outgoing, "from").LogicalName, Party(outgoing, "from").Id, Party(outgoing, "to").LogicalName, Party(outgoing, "to").Id));
        Assert.Equal(DefaultWrapUp, incoming["description"]);
        Assert.Equal((lead, agent), (Party(incoming, "from").Id, Party(incoming, "to").Id));
        Assert.Equal(agent, Party(Call(1), "from").Id);
        Assert.Empty((Entity[])Call(1)["to"]);
    }

    [Fact]
    public void CreateActivityThenSaveActivityLogsTheKnownCallerAsContact()
    {
        Guid lead = Lead("Ana", "Lopez", "555");
        var provider = Provider();

        // A phone that matches Ana gives a subject with her name and a from party of logical name
        // contact carrying the lead's id; 999 matches nobody and gives Unknown user with an empty
        // from list.
        CRMDataProvider.PhoneCall call = provider.CreateActivity("555");
        call.CallTo = agent;
        provider.saveActivity(call, 3);
        CRMDataProvider.PhoneCall unknown = provider.CreateActivity("999");
        unknown.CallTo = agent;
        provider.saveActivity(unknown, 1);

        Assert.Equal("Unknown user", Call(1)["subject"]);
        Assert.Empty((Entity[])Call(1)["from"]);
        Entity saved = Call(3);
        Assert.Equal("Call from Ana Lopez", saved["subject"]);
        Assert.Equal(new EntityReference("contact", lead), Party(saved, "from"));
        Assert.Equal(agent, Party(saved, "to").Id);
    }

    [Fact]
    public void SaveActivityForAnAniLinksAKnownLeadAndNamesAnUnknownUser()
    {
        Guid lead = Lead("Ana", "Lopez", "555");
        var provider = Provider();

        // For a bare ANI the subject names the match, or Unknown User, and appends the number
        // after "ANI =".
        provider.saveActivity("555", 2);
        provider.saveActivity("999", 1);

        Entity known = Call(2), unknown = Call(1);
        Assert.Equal("Call from Ana Lopez, ANI =555", known["subject"]);
        Assert.Equal(new EntityReference("lead", lead), Party(known, "from"));
        Assert.Equal(agent, Party(known, "to").Id);
        Assert.Equal("Unknown User, ANI =999", unknown["subject"]);
        Assert.Empty((Entity[])unknown["from"]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void GetUserInformationReadsThePrefixedTelephonyFields(bool online)
    {
        // The prefix option chooses which systemuser fields hold the agent id, extension and
        // password.
        Utility.Options["prefix"] = "abc";
        Utility.Options["consultPopUpMessage"] = "Consult?";
        Guid user = SignIn(("firstname", "Sam"), ("abc_agentid", "4001"), ("abc_extension", "210"), ("abc_password", "pw"));

        var info = Provider(online).getUserInformation();

        Assert.Equal(("Sam", "4001", "210", "pw", user, "Consult?"), (info.name, info.agentID, info.agentExt, info.agentPass, info.Id, info.consultPopUpMessage));
    }

    [Fact]
    public void GetUserInformationIsNullWhenAFieldIsUnset()
    {
        Utility.Options["prefix"] = "abc";
        var provider = Provider();

        // With prefix abc, a user lacking the password field, or one lacking firstname, is
        // expected to give null.
        SignIn(("firstname", "Sam"), ("abc_agentid", "4001"), ("abc_extension", "210"));
        Assert.Null(provider.getUserInformation());
        SignIn(("abc_agentid", "4001"), ("abc_extension", "210"), ("abc_password", "pw"));
        Assert.Null(provider.getUserInformation());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void GetUserInformationAtManualLoginReadsTheFirstName(bool online)
    {
        Utility.Options["consultPopUpMessage"] = "Consult?";

        // Manual login is expected to fill name, Id and the pop-up message from the constructor's
        // agent and to leave agentID null.
        var info = Provider(online).getUserInformationAtManualLogin();

        Assert.Equal(("Sam", agent, "Consult?"), (info.name, info.Id, info.consultPopUpMessage));
        Assert.Null(info.agentID);
    }
}
