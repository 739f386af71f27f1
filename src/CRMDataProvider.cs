/*
 * Reads and writes Dynamics CRM data for a call-handling connector. It looks up lead records by
 * phone number, creates contacts, stores phone-call activities and reads the signed-in agent's CRM
 * name and agent settings. Reads choose between the web proxy and the service proxy of the
 * inherited CrmServiceClient, using the isOnlineCRM flag that the constructor sets once. Creates
 * and state changes go through CrmServiceClient directly. Every saveActivity overload builds a
 * phonecall entity with activityparty lists for "to" and "from", creates it, and then sends a
 * SetStateRequest that needs the id returned by the create. PhoneCall, Contact and User are plain
 * carriers passed between callers and these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using Microsoft.Uii.AifServices;
using log4net;

using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Crm.UnifiedServiceDesk.Dynamics;

namespace CRMDataProvider
{  
    public class CRMDataProvider : AifServiceBase
    {      
        /// <summary>
        /// One named log4net logger is shared by all instances; only getUserInformation writes to
        /// it.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("CRMDataProvider");
        public readonly bool isOnlineCRM;
        public CRMDataProvider()
        {
            // The flag is fixed at construction, so later changes to the client's proxies are not
            // seen. Every read below branches on it to pick OrganizationWebProxyClient or
            // OrganizationServiceProxy.
            this.isOnlineCRM = this.CrmServiceClient.OrganizationWebProxyClient != null;           
        }

        /// <summary>
        /// Runs caller-supplied FetchXML and maps each record's id, as a string, to a display
        /// value. Because Dictionary.Add is used, a record id returned twice makes the call throw.
        /// </summary>
        public Dictionary<string, string> GetMatchedRecords(string xml)
        {
            var request = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(xml)
            };
            EntityCollection recordSet;
            if (this.isOnlineCRM)
                recordSet = ((RetrieveMultipleResponse)this.CrmServiceClient.OrganizationWebProxyClient.Execute(request)).EntityCollection;
            else
                recordSet = ((RetrieveMultipleResponse)this.CrmServiceClient.OrganizationServiceProxy.Execute(request)).EntityCollection;
            Dictionary<string, string> lookUpData = new Dictionary<string, string>();
            // The chosen column is declared outside the loop, so it carries over from one record
            // to the next. A record with neither column reuses the previous record's choice.
            string columnName = string.Empty;
            foreach (Entity entity in recordSet.Entities)
            {
                // Person-like records expose "fullname" and others expose "name", so fullname is
                // tried first. For example, a lead with both columns maps to its fullname.
                if (entity.Attributes.Contains("fullname"))
                    columnName = "fullname";
                else if (entity.Attributes.Contains("name"))
                    columnName = "name";
                lookUpData.Add(entity.Id.ToString(), entity.Attributes[columnName].ToString());
            }

            return lookUpData;
        }

        /// <summary>
        /// Only phoneNumber is used in the query. Despite the return type, the rows come from the
        /// lead entity, sorted ascending by fullname.
        /// </summary>
        public List<Contact> GetContacts(string phoneNumber, string lastName, string dob) 
        {
            // SecurityElement.Escape turns quotes, ampersands and angle brackets in the phone
            // number into XML entities. This keeps the value inside the condition's value
            // attribute. The match is an exact equality on telephone1.
            string fetch = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>" +
                            "<entity name='lead'>" +
                            "<attribute name='fullname' />" +
                            "<attribute name='telephone1' />" +
                            "<attribute name='leadid' />" +
                            "<order attribute='fullname' descending='false' />" +
                            "<filter type='and'>" +
                             "<filter type='or'>" +
                             "<condition attribute='telephone1' operator='eq' value='" + System.Security.SecurityElement.Escape(phoneNumber) + "' />" +
                             "</filter>" +
                            "</filter>" +
                           "</entity>" +
                          "</fetch>";
            var request = new RetrieveMultipleRequest()
            {
                Query = new FetchExpression(fetch)
            };
            EntityCollection recordSet;
            if (this.isOnlineCRM)
                recordSet = ((RetrieveMultipleResponse)this.CrmServiceClient.OrganizationWebProxyClient.Execute(request)).EntityCollection;
            else
                recordSet = ((RetrieveMultipleResponse)this.CrmServiceClient.OrganizationServiceProxy.Execute(request)).EntityCollection;
            List<Contact> crmRecords = new List<Contact>();
            foreach (Entity entity in recordSet.Entities)
            {
                        // Email and Gender get fixed placeholder values rather than CRM data.
                        // FullName and Phone are read with the indexer, which requires both
                        // attributes to be present on the returned lead.
                        Contact myCrmRecord = new Contact()
                        {
                            FullName = entity.Attributes["fullname"].ToString(),

                            Email = "Email of the contact", // to not have an email set

                        Phone = entity.Attributes["telephone1"].ToString(),

                            Gender = "g",

                            Id = entity.Id
                    };
                        crmRecords.Add(myCrmRecord);
            }
            return crmRecords;
        }
        /// <summary>
        /// Splits the trimmed name on single spaces; the last word becomes lastname and the rest
        /// become firstname. For example, "Mary Ann Smith" gives lastname "Smith" and firstname
        /// "Mary Ann". A single word such as "Cher" sets only lastname. A null name throws at Trim.
        /// </summary>
        public Guid CreateContact(string name, string ani)
        {
            Entity contact = new Entity("contact");
            name = name.Trim();
            string[] nameWords = name.Split(' ');
            if (nameWords.Length > 1)
            {
                contact["lastname"] = nameWords[nameWords.Length - 1];
                // Dropping the last element before the join keeps the surname out of firstname.
                // With a double space, as in "Ann  Smith", the empty middle word makes firstname
                // "Ann ".
                Array.Resize(ref nameWords, nameWords.Length - 1);
                contact["firstname"] = string.Join(" ", nameWords);
            }
            else
            {
                contact["lastname"] = name;
            }
            contact["telephone1"] = ani;
            // Returns the new contact's id from CrmServiceClient.Create; no lookup for an existing
            // contact with the same number is made.
            return CrmServiceClient.Create(contact);
        }

        /// <summary>
        /// Stores one phonecall with the current user on one side and the given record on the
        /// other. The entityName argument is used as the logical name of the party reference. The
        /// duration is stored as given in actualdurationminutes.
        /// </summary>
        public void saveActivity(Guid entityId, string entityName, string ani, int duration, bool direction, string wrapupValue)
        {
                WhoAmIRequest whoAmIreq = new WhoAmIRequest();
                // WhoAmI resolves the CRM user the client is connected as; that user becomes the
                // agent party.
                WhoAmIResponse whoAmIResp = (WhoAmIResponse)CrmServiceClient.Execute(whoAmIreq);
                Guid whoAmI = whoAmIResp.UserId;

                Entity activity = new Entity("phonecall");
                activity["subject"] = "Auto activity for " + ani;
                activity["directioncode"] = direction;  
                activity["phonenumber"] = ani;
                string wrapupVal = "Auto activity created when the call ends & before wrap starts in the connector";
                // A null or empty wrap-up value falls back to the fixed default description.
                if (!string.IsNullOrEmpty(wrapupValue))
                {
                    wrapupVal = wrapupValue;
                }
                activity["description"] = wrapupVal;
                activity["actualdurationminutes"] = duration; 
                
                Entity toCall = new Entity("activityparty");
                toCall["partyid"] = new EntityReference("systemuser", whoAmI);
                activity["to"] = new Entity[] { toCall };
                Entity fromCall = new Entity("activityparty");
                // Guid.Empty means no known caller, so "from" is set to an empty party array
                // instead of a party with no id.
                if (entityId != Guid.Empty)
                {
                    fromCall["partyid"] = new EntityReference(entityName, entityId);
                    activity["from"] = new Entity[] { fromCall };
                }
                else
                {
                    activity["from"] = new Entity[0];
                }

                if (direction)
                {
                    // For a true direction the parties are swapped, so the agent becomes the
                    // sender and the lead or contact the recipient; when no entity is known, "to"
                    // ends up as an empty party list.
                    object to = activity["to"];
                    activity["to"] = activity["from"];
                    activity["from"] = to;
                }
                try
                {
                    // The state change depends on the id from Create, so the two calls must stay
                    // in this order. If Create fails, no state request is sent. If SetState fails,
                    // the phonecall already exists in its initial state.
                    Guid phnID = CrmServiceClient.Create(activity);

                    SetStateRequest stateRequest = new SetStateRequest();
                    stateRequest.EntityMoniker = new EntityReference("phonecall", phnID);
                    // The record is moved to state 1 with status 4 in a separate request after
                    // creation.
                    stateRequest.State = new OptionSetValue(1);
                    stateRequest.Status = new OptionSetValue(4);
                    CrmServiceClient.Execute(stateRequest);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
        }

        /// <summary>
        /// Writes a caller-built PhoneCall, typically one from CreateActivity with CallTo filled
        /// in. directioncode is always false here. A non-empty CallFromId is linked as a contact,
        /// even though CreateActivity fills it with a lead id.
        /// </summary>
        public void saveActivity(PhoneCall activity, int duration)
        {
            Entity act = new Entity("phonecall");
            act["subject"] = activity.Subject;
            act["directioncode"]=false;
            act["phonenumber"] = activity.PhoneNumber;
            act["description"] = activity.Description;
            act["actualdurationminutes"] =duration ;
            Entity toCall = new Entity("activityparty");
            // CallTo is used as a systemuser id without checking for Guid.Empty.
            toCall["partyid"] = new EntityReference("systemuser", activity.CallTo);
            act["to"] = new Entity[] { toCall };
            if (activity.CallFromId != Guid.Empty)
            {
                Entity fromCall = new Entity("activityparty");
                fromCall["partyid"] = new EntityReference("contact", activity.CallFromId);
                act["from"] = new Entity[] { fromCall };
            }
            else
            {
                act["from"] =new Entity[0];
            }
            try
            {
                Guid phnID = CrmServiceClient.Create(act);
                SetStateRequest stateRequest = new SetStateRequest();
                stateRequest.EntityMoniker = new EntityReference("phonecall",phnID);
                stateRequest.State =new OptionSetValue(1 );
                stateRequest.Status = new OptionSetValue(4);
                CrmServiceClient.Execute(stateRequest);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The caller is looked up among the leads by the ANI: one match is named in the subject and
        /// linked as the sender; otherwise the subject is "Unknown User" and no sender party is linked.
        /// </summary>
        public void saveActivity(string ani, int duration)
        {
            WhoAmIRequest whoAmIreq = new WhoAmIRequest();
            WhoAmIResponse whoAmIresp = (WhoAmIResponse)CrmServiceClient.Execute(whoAmIreq);
            Guid whoAmI = whoAmIresp.UserId;

            // GetContacts queries lead records, so matched ids are linked with the "lead" logical
            // name.
            string fromCallObjectType = "lead"; 
            
            // Only the ANI is used for the lookup. Several leads sharing the number count as
            // unknown, because the code below names a caller only for exactly one match.
            List<Contact> contacts = GetContacts(ani, null, null);

            if (contacts == null || contacts.Count == 0)
            {
                if (contacts != null && contacts.Count > 0)
                {
                    fromCallObjectType = "account";
                }
            }


            PhoneCall activity = new PhoneCall();
            if (contacts == null || contacts.Count == 0)
            {
                activity.Subject = "Unknown User, ANI =" + ani;

            }

            if (contacts != null && contacts.Count == 1)
            {
                activity.CallFromId = contacts.First().Id;
                activity.CallFromName = contacts.First().FullName;
                activity.Subject = "Call from " + activity.CallFromName + ", ANI =" + ani;
               
            }
            else
            {
                activity.Subject = "Unknown User, ANI =" + ani;
            } 
         
            activity.PhoneNumber = ani;
            // The description is always the fixed default text; this overload takes no wrap-up
            // value.
            activity.Description = "Auto activity created when the call ends & before wrap starts in the connector";

            Entity act = new Entity("phonecall");
            act["subject"] = activity.Subject;
            act["directioncode"] = false;
            act["phonenumber"] = ani;
            act["description"] = activity.Description;
            // The agent from WhoAmI is always the recipient and directioncode is false. Unlike the
            // Guid overload, the parties are never swapped.
            act["actualdurationminutes"] = duration;
            Entity toCall = new Entity("activityparty");
            toCall["partyid"] = new EntityReference("systemuser", whoAmI);
            act["to"] = new Entity[] { toCall };
            if (activity.CallFromId != Guid.Empty)
            {
                Entity fromCall = new Entity("activityparty");
                fromCall["partyid"] = new EntityReference(fromCallObjectType, activity.CallFromId);
                act["from"] = new Entity[] { fromCall };
            }
            else
            {
                act["from"] = new Entity[0];

            }
            try
            {
                // Create and SetState run in the same order and with the same failure behaviour as
                // in the other overloads.
                Guid phnID = CrmServiceClient.Create(act);

                SetStateRequest stateRequest = new SetStateRequest();
                stateRequest.EntityMoniker = new EntityReference("phonecall",phnID);
                stateRequest.State =new OptionSetValue(1 );
                stateRequest.Status = new OptionSetValue(4);
                CrmServiceClient.Execute(stateRequest);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds an unsaved PhoneCall for an incoming number. When several leads match, the first
        /// by fullname order is used. CallTo is left as Guid.Empty, so a caller passing this to
        /// saveActivity(PhoneCall, int) must set it first.
        /// </summary>
        public PhoneCall CreateActivity(string ANI)
        {
            List<Contact> contacts = GetContacts(ANI, null, null);
            PhoneCall activity = new PhoneCall();
            if (contacts != null && contacts.Count > 0)
            {
                activity.CallFromId = contacts.First().Id;
                activity.CallFromName = contacts.First().FullName;
                activity.Subject ="Call from "+ activity.CallFromName;
            }
            else
            {
                activity.Subject = "Unknown user";
            }
            activity.PhoneNumber = ANI;
            // The description is left empty here, and the subject carries no ANI, unlike the
            // subjects built in saveActivity(string, int).
            activity.Description =  "";
            return activity;

        }

        /// <summary>
        /// Returns the current user's first name and agent login settings. It returns null when
        /// those settings are incomplete or when the retrieve fails. The WhoAmI call sits outside
        /// the try, so its failures propagate to the caller.
        /// </summary>
        public User getUserInformation()
        {
            log.Debug("begin");

            string consultPopUpMessage = Utility.GetConfigurationValue("consultPopUpMessage");
            string prefix = Utility.GetConfigurationValue("prefix");
            

            WhoAmIRequest whoAmIreq = new WhoAmIRequest();
            WhoAmIResponse whoAmIresp = (WhoAmIResponse)CrmServiceClient.Execute(whoAmIreq);
            Guid whoAmI = whoAmIresp.UserId;
            Entity entity = new Entity("systemuser");
            User user = new User();
            log.Info("prefix :" + prefix);
            log.Debug("consultMessage :" + consultPopUpMessage);

            // The three agent column names are derived from the configured prefix. For example,
            // prefix "ax" gives "ax_agentid", "ax_extension" and "ax_password".
            string agentXUsername = string.Format("{0}_agentid",prefix);
            string agentXExtention = string.Format("{0}_extension", prefix);
            string agentXPassword = string.Format("{0}_password", prefix);

            try
            {
                if (this.isOnlineCRM)
                    entity = CrmServiceClient.OrganizationWebProxyClient.Retrieve("systemuser", whoAmI, new ColumnSet(
"firstname",
       agentXUsername,
       agentXExtention,
       agentXPassword)); 
                else
                    entity = CrmServiceClient.OrganizationServiceProxy.Retrieve("systemuser", whoAmI, new ColumnSet(
       "firstname",
       agentXUsername,
       agentXExtention,
       agentXPassword));

                // firstname is read before the attribute-count check, so a user without a first
                // name fails here. That failure goes to the catch block and the method returns
                // null.
                user.name = entity["firstname"].ToString();

                log.Info("User Attributes Count :" + entity.Attributes.Count);

                // More than four returned attributes is the test for the agent columns being
                // present. With four or fewer, null is returned rather than a partly filled user.
                if (entity.Attributes.Count > 4)
                {
                    user.agentID = entity[agentXUsername].ToString();
                    user.agentExt = entity[agentXExtention].ToString();
                    user.agentPass = entity[agentXPassword].ToString();
                    user.Id = whoAmI;
                    user.consultPopUpMessage = consultPopUpMessage;
                }
                else
                {
                    log.Info("User Attributes Count less or equal to 4");
                    user = null;
                }


            }
            catch (Exception ex)
            {
                // Failures are logged by message only and turned into a null result; callers must
                // handle null.
                Console.Write(ex.Message);
                log.Error("Exception :"+ex.Message);
                user = null;
            }
            log.Debug("end");
            return user;
        }

        /// <summary>
        /// A lighter variant for manual login: it reads only firstname and skips the agent columns.
        /// It never logs, and it also returns null on a retrieve failure.
        /// </summary>
        public User getUserInformationAtManualLogin()
        {
            string consultPopUpMessage = Utility.GetConfigurationValue("consultPopUpMessage");
            WhoAmIRequest whoAmIreq = new WhoAmIRequest();
            WhoAmIResponse whoAmIresp = (WhoAmIResponse)CrmServiceClient.Execute(whoAmIreq);
            Guid whoAmI = whoAmIresp.UserId;
            Entity entity = new Entity("systemuser");
            User user = new User();
            try
            {
                if (this.isOnlineCRM)
                    entity = CrmServiceClient.OrganizationWebProxyClient.Retrieve("systemuser", whoAmI, new ColumnSet("firstname"));
                else
                    entity = CrmServiceClient.OrganizationServiceProxy.Retrieve("systemuser", whoAmI, new ColumnSet("firstname"));
                user.name = entity["firstname"].ToString();
                user.Id = whoAmI;
                user.consultPopUpMessage= consultPopUpMessage;

            }
            catch (Exception ex)
            { 
                Console.Write(ex.Message);
                user = null;
            }
            return user;
        }
    }
    /// <summary>
    /// Carries call details between CreateActivity and saveActivity; Guid.Empty in CallFromId means
    /// no known caller.
    /// </summary>
    public class PhoneCall
    {
        public string Subject { get; set; }
        public string PhoneNumber { get; set; }
        public Guid CallFromId { get; set; }
        public string CallFromName { get; set; }
        public Guid CallTo { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Holds one record returned by GetContacts. Those records come from leads, and Email and
    /// Gender hold placeholder values.
    /// </summary>
    public class Contact
    {
        public string FullName { get; set; }
        public string Gender { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public Guid Id { get; set; }
    }  
    /// <summary>
    /// Holds the agent's first name, CRM user id and the agent column values read by
    /// getUserInformation. agentPass holds the raw value of the prefixed password column.
    /// </summary>
    public class User
    {
        public string name { get; set; }
        public string agentID { get; set; }
        public string agentExt { get; set; }
        public string agentPass { get; set; }
        public Guid Id { get; set; }
        public string consultPopUpMessage { get; set; }
    }
}
