// Does the desktop host's part: signs in to an in-memory CRM, sets the options, creates the
// service and calls it, one command a line from standard input. Argument: online or onpremises.
using System;
using System.Linq;
using System.Security;
using Microsoft.Crm.UnifiedServiceDesk.Dynamics;
using Microsoft.Uii.AifServices;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Stubs;

// Kept as its own variable so that user can set CallerId and add can create records straight in
// the store, past the provider and the signed-in client.
var service = new InMemoryOrganizationService();
// The argument online puts the store behind OrganizationWebProxyClient; any other argument, or
// none, puts it behind OrganizationServiceProxy. It is set before the provider is built.
AifServiceBase.SignedInClient = new CrmServiceClient(service, args.FirstOrDefault() == "online");
var provider = new CRMDataProvider.CRMDataProvider();
// Holds the PhoneCall from the last ring for save-call; save-call before any ring dereferences
// null, and the catch below prints that as an error.
CRMDataProvider.PhoneCall call = null;
string line;
while ((line = Console.ReadLine()) != null)
{
    // Words are split on single spaces, so a double space gives an empty word. An empty line
    // reaches default as an unknown command, and a missing argument throws an index error that the
    // catch prints.
    string[] words = line.Split(' ');
    // Joins the words from the given index on, so for "option prefix abc def" Rest(2) is "abc
    // def".
    string Rest(int from) => string.Join(" ", words.Skip(from));
    try
    {
        switch (words[0])
        {
            case "option": Utility.Options[words[1]] = Rest(2); break;
            // Adds a systemuser from FIELD=VALUE words and makes it the caller that WhoAmI
            // reports, e.g. user firstname=Sam abc_agentid=4001.
            case "user": service.CallerId = Add("systemuser", 1); Console.WriteLine(service.CallerId); break;
            case "add": Console.WriteLine(Add(words[1], 2)); break;
            case "show":
                // The entity name is escaped so that a quote in it cannot end the name attribute
                // of the FetchXML.
                var request = new RetrieveMultipleRequest { Query = new FetchExpression("<fetch><entity name='" + SecurityElement.Escape(words[1]) + "'><all-attributes /></entity></fetch>") };
                foreach (Entity e in ((RetrieveMultipleResponse)AifServiceBase.SignedInClient.Execute(request)).EntityCollection.Entities)
                    Console.WriteLine(e.LogicalName + " " + string.Join(" ", e.Attributes.Select(a => a.Key + "=" + Show(a.Value))));
                break;
            case "find": foreach (var record in provider.GetMatchedRecords(Rest(1))) Console.WriteLine(record.Key + " " + record.Value); break;
            case "leads": foreach (var lead in provider.GetContacts(words[1], null, null)) Console.WriteLine(lead.Id + " " + lead.FullName + " " + lead.Phone); break;
            case "contact": Console.WriteLine(provider.CreateContact(Rest(2), words[1])); break;
            case "ring": call = provider.CreateActivity(words[1]); Console.WriteLine(call.Subject + " (from " + call.CallFromId + ")"); break;
            // The signed-in user is taken as the call's other party before saving, as the tests
            // do.
            case "save-call": call.CallTo = service.CallerId; provider.saveActivity(call, int.Parse(words[1])); Console.WriteLine("saved"); break;
            case "save": provider.saveActivity(words[1], int.Parse(words[2])); Console.WriteLine("saved"); break;
            // Takes log ENTITY GUID PHONE MINUTES DIRECTION TEXT; only the word out makes the call
            // outgoing.
            case "log": provider.saveActivity(Guid.Parse(words[2]), words[1], words[3], int.Parse(words[4]), words[5] == "out", Rest(6)); Console.WriteLine("saved"); break;
            case "login": Print(provider.getUserInformation()); break;
            case "manual-login": Print(provider.getUserInformationAtManualLogin()); break;
            default: Console.WriteLine("unknown command: " + words[0]); break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("error: " + ex.Message);
    }

    // FIELD=VALUE words from the given one on; the field "id" sets the record's id.
    Guid Add(string entityName, int from)
    {
        var entity = new Entity(entityName);
        // Splitting at the first = only keeps later ones in the value, so note=a=b stores "a=b"
        // under note. A word with no = leaves field[1] missing and throws. Every value is stored
        // as a string.
        foreach (string[] field in words.Skip(from).Select(w => w.Split('=', 2)))
        {
            if (field[0] == "id")
                entity.Id = Guid.Parse(field[1]);
            else
                entity[field[0]] = field[1];
        }
        return service.Create(entity);
    }
}

// Party lists print as their party ids joined by commas, references as logical name and id, and
// option sets as their number.
static string Show(object value) => value switch
{
    Entity[] parties => string.Join(",", parties.Select(p => Show(p["partyid"]))),
    EntityReference reference => reference.LogicalName + ":" + reference.Id,
    OptionSetValue option => option.Value.ToString(),
    _ => value.ToString(),
};

static void Print(CRMDataProvider.User user) => Console.WriteLine(user == null ? "no user"
    : $"name={user.name} agentID={user.agentID} agentExt={user.agentExt} agentPass={user.agentPass} Id={user.Id} consultPopUpMessage={user.consultPopUpMessage}");
