// Stand-in for the CRM 4.0 SDK's SetState requests and state enums (Microsoft.Crm.SdkTypeProxy), written from the
// callers (the CRM updater's ChangeStateInCrm). One base class does the work: the CRM stand-in writes statecode (the
// state's name) and statuscode of the record with EntityId; the entity is the one the request is named after.
using System;
using CrmStandIn;

namespace Microsoft.Crm.SdkTypeProxy
{
    /// <summary>
    /// In the CRM SDK each SetState request derives straight from Request and has only its own
    /// named state and status properties. Here each subclass's named pair, such as ContactState and
    /// ContactStatus, reads and writes the shared State and Status, so one Execute serves every
    /// entity.
    /// </summary>
    public abstract class SetStateRequest<TState> : Request where TState : struct
    {
        public Guid EntityId { get; set; }
        protected TState State { get; set; }
        protected int Status { get; set; }

        internal override Response Execute(CrmService service)
        {
            CrmStore store = CrmStore.Open();
            // The entity name comes from the class name: SetStateCampaignResponseRequest loses
            // SetState and Request and is lowercased to campaignresponse, and
            // CampaignResponseState.Open is passed as the text Open. CRM rejects a status code
            // that does not belong to the state, but this class makes no such check. It also reads
            // none of the service's Url, credentials or token, which the real proxy sends the
            // request with.
            store.SetState(GetType().Name.Replace("SetState", "").Replace("Request", "").ToLowerInvariant(), EntityId, State.ToString(), Status);
            store.Save();
            return new SetStateResponse();
        }
    }

    public class SetStateResponse : Response
    {
    }

    public enum LetterState { Open, Completed, Canceled }

    public class SetStateLetterRequest : SetStateRequest<LetterState>
    {
        public LetterState LetterState { get { return State; } set { State = value; } }
        public int LetterStatus { get { return Status; } set { Status = value; } }
    }

    public enum AccountState { Active, Inactive }

    public class SetStateAccountRequest : SetStateRequest<AccountState>
    {
        public AccountState AccountState { get { return State; } set { State = value; } }
        public int AccountStatus { get { return Status; } set { Status = value; } }
    }

    public enum AppointmentState { Open, Completed, Canceled, Scheduled }

    public class SetStateAppointmentRequest : SetStateRequest<AppointmentState>
    {
        public AppointmentState AppointmentState { get { return State; } set { State = value; } }
        public int AppointmentStatus { get { return Status; } set { Status = value; } }
    }

    public enum BusinessUnitState { Active, Inactive }

    public class SetStateBusinessUnitRequest : SetStateRequest<BusinessUnitState>
    {
        public BusinessUnitState BusinessUnitState { get { return State; } set { State = value; } }
        public int BusinessUnitStatus { get { return Status; } set { Status = value; } }
    }

    public enum CampaignState { Active, Inactive }

    public class SetStateCampaignRequest : SetStateRequest<CampaignState>
    {
        public CampaignState CampaignState { get { return State; } set { State = value; } }
        public int CampaignStatus { get { return Status; } set { Status = value; } }
    }

    public enum CampaignActivityState { Open, Completed, Canceled }

    public class SetStateCampaignActivityRequest : SetStateRequest<CampaignActivityState>
    {
        public CampaignActivityState CampaignActivityState { get { return State; } set { State = value; } }
        public int CampaignActivityStatus { get { return Status; } set { Status = value; } }
    }

    public enum CampaignResponseState { Open, Completed, Canceled }

    public class SetStateCampaignResponseRequest : SetStateRequest<CampaignResponseState>
    {
        public CampaignResponseState CampaignResponseState { get { return State; } set { State = value; } }
        public int CampaignResponseStatus { get { return Status; } set { Status = value; } }
    }

    public enum ContactState { Active, Inactive }

    public class SetStateContactRequest : SetStateRequest<ContactState>
    {
        public ContactState ContactState { get { return State; } set { State = value; } }
        public int ContactStatus { get { return Status; } set { Status = value; } }
    }

    public enum ContractState { Draft, Invoiced, Active, OnHold, Canceled, Expired }

    public class SetStateContractRequest : SetStateRequest<ContractState>
    {
        public ContractState ContractState { get { return State; } set { State = value; } }
        public int ContractStatus { get { return Status; } set { Status = value; } }
    }

    public enum ContractDetailState { Existing, Renewed, Canceled, Expired }

    public class SetStateContractDetailRequest : SetStateRequest<ContractDetailState>
    {
        public ContractDetailState ContractDetailState { get { return State; } set { State = value; } }
        public int ContractDetailStatus { get { return Status; } set { Status = value; } }
    }

    public enum DiscountTypeState { Active, Inactive }

    public class SetStateDiscountTypeRequest : SetStateRequest<DiscountTypeState>
    {
        public DiscountTypeState DiscountTypeState { get { return State; } set { State = value; } }
        public int DiscountTypeStatus { get { return Status; } set { Status = value; } }
    }

    public enum EmailState { Open, Completed, Canceled }

    public class SetStateEmailRequest : SetStateRequest<EmailState>
    {
        public EmailState EmailState { get { return State; } set { State = value; } }
        public int EmailStatus { get { return Status; } set { Status = value; } }
    }

    public enum FaxState { Open, Completed, Canceled }

    public class SetStateFaxRequest : SetStateRequest<FaxState>
    {
        public FaxState FaxState { get { return State; } set { State = value; } }
        public int FaxStatus { get { return Status; } set { Status = value; } }
    }

    public enum IncidentState { Active, Resolved, Canceled }

    public class SetStateIncidentRequest : SetStateRequest<IncidentState>
    {
        public IncidentState IncidentState { get { return State; } set { State = value; } }
        public int IncidentStatus { get { return Status; } set { Status = value; } }
    }

    public enum IncidentResolutionState { Open, Completed, Canceled }

    public class SetStateIncidentResolutionRequest : SetStateRequest<IncidentResolutionState>
    {
        public IncidentResolutionState IncidentResolutionState { get { return State; } set { State = value; } }
        public int IncidentResolutionStatus { get { return Status; } set { Status = value; } }
    }

    public enum InvoiceState { Active, Closed, Paid, Canceled }

    public class SetStateInvoiceRequest : SetStateRequest<InvoiceState>
    {
        public InvoiceState InvoiceState { get { return State; } set { State = value; } }
        public int InvoiceStatus { get { return Status; } set { Status = value; } }
    }

    public enum KbArticleState { Draft, Unapproved, Published }

    public class SetStateKbArticleRequest : SetStateRequest<KbArticleState>
    {
        public KbArticleState KbArticleState { get { return State; } set { State = value; } }
        public int KbArticleStatus { get { return Status; } set { Status = value; } }
    }

    public enum LeadState { Open, Qualified, Disqualified }

    public class SetStateLeadRequest : SetStateRequest<LeadState>
    {
        public LeadState LeadState { get { return State; } set { State = value; } }
        public int LeadStatus { get { return Status; } set { Status = value; } }
    }

    public enum ListState { Active, Inactive }

    public class SetStateListRequest : SetStateRequest<ListState>
    {
        public ListState ListState { get { return State; } set { State = value; } }
        public int ListStatus { get { return Status; } set { Status = value; } }
    }

    public enum MailMergeTemplateState { Active, Inactive }

    public class SetStateMailMergeTemplateRequest : SetStateRequest<MailMergeTemplateState>
    {
        public MailMergeTemplateState MailMergeTemplateState { get { return State; } set { State = value; } }
        public int MailMergeTemplateStatus { get { return Status; } set { Status = value; } }
    }

    public enum OpportunityState { Open, Won, Lost }

    public class SetStateOpportunityRequest : SetStateRequest<OpportunityState>
    {
        public OpportunityState OpportunityState { get { return State; } set { State = value; } }
        public int OpportunityStatus { get { return Status; } set { Status = value; } }
    }

    public enum OpportunityCloseState { Open, Completed, Canceled }

    public class SetStateOpportunityCloseRequest : SetStateRequest<OpportunityCloseState>
    {
        public OpportunityCloseState OpportunityCloseState { get { return State; } set { State = value; } }
        public int OpportunityCloseStatus { get { return Status; } set { Status = value; } }
    }

    public enum OrderCloseState { Open, Completed, Canceled }

    public class SetStateOrderCloseRequest : SetStateRequest<OrderCloseState>
    {
        public OrderCloseState OrderCloseState { get { return State; } set { State = value; } }
        public int OrderCloseStatus { get { return Status; } set { Status = value; } }
    }

    public enum PhoneCallState { Open, Completed, Canceled }

    public class SetStatePhoneCallRequest : SetStateRequest<PhoneCallState>
    {
        public PhoneCallState PhoneCallState { get { return State; } set { State = value; } }
        public int PhoneCallStatus { get { return Status; } set { Status = value; } }
    }

    public enum PriceLevelState { Active, Inactive }

    public class SetStatePriceLevelRequest : SetStateRequest<PriceLevelState>
    {
        public PriceLevelState PriceLevelState { get { return State; } set { State = value; } }
        public int PriceLevelStatus { get { return Status; } set { Status = value; } }
    }

    public enum ProductState { Active, Inactive }

    public class SetStateProductRequest : SetStateRequest<ProductState>
    {
        public ProductState ProductState { get { return State; } set { State = value; } }
        public int ProductStatus { get { return Status; } set { Status = value; } }
    }

    public enum QuoteState { Draft, Active, Won, Closed }

    public class SetStateQuoteRequest : SetStateRequest<QuoteState>
    {
        public QuoteState QuoteState { get { return State; } set { State = value; } }
        public int QuoteStatus { get { return Status; } set { Status = value; } }
    }

    public enum QuoteCloseState { Open, Completed, Canceled }

    public class SetStateQuoteCloseRequest : SetStateRequest<QuoteCloseState>
    {
        public QuoteCloseState QuoteCloseState { get { return State; } set { State = value; } }
        public int QuoteCloseStatus { get { return Status; } set { Status = value; } }
    }

    public enum RelationshipRoleState { Active, Inactive }

    public class SetStateRelationshipRoleRequest : SetStateRequest<RelationshipRoleState>
    {
        public RelationshipRoleState RelationshipRoleState { get { return State; } set { State = value; } }
        public int RelationshipRoleStatus { get { return Status; } set { Status = value; } }
    }

    public enum SalesOrderState { Active, Submitted, Canceled, Fulfilled, Invoiced }

    public class SetStateSalesOrderRequest : SetStateRequest<SalesOrderState>
    {
        public SalesOrderState SalesOrderState { get { return State; } set { State = value; } }
        public int SalesOrderStatus { get { return Status; } set { Status = value; } }
    }

    public enum SdkMessageProcessingStepState { Enabled, Disabled }

    public class SetStateSdkMessageProcessingStepRequest : SetStateRequest<SdkMessageProcessingStepState>
    {
        public SdkMessageProcessingStepState SdkMessageProcessingStepState { get { return State; } set { State = value; } }
        public int SdkMessageProcessingStepStatus { get { return Status; } set { Status = value; } }
    }

    public enum ServiceAppointmentState { Open, Completed, Canceled, Scheduled }

    public class SetStateServiceAppointmentRequest : SetStateRequest<ServiceAppointmentState>
    {
        public ServiceAppointmentState ServiceAppointmentState { get { return State; } set { State = value; } }
        public int ServiceAppointmentStatus { get { return Status; } set { Status = value; } }
    }

    public enum SystemUserState { Active, Inactive }

    public class SetStateSystemUserRequest : SetStateRequest<SystemUserState>
    {
        public SystemUserState SystemUserState { get { return State; } set { State = value; } }
        public int SystemUserStatus { get { return Status; } set { Status = value; } }
    }

    public enum TaskState { Open, Completed, Canceled }

    public class SetStateTaskRequest : SetStateRequest<TaskState>
    {
        public TaskState TaskState { get { return State; } set { State = value; } }
        public int TaskStatus { get { return Status; } set { Status = value; } }
    }

    public enum TransactionCurrencyState { Active, Inactive }

    public class SetStateTransactionCurrencyRequest : SetStateRequest<TransactionCurrencyState>
    {
        public TransactionCurrencyState TransactionCurrencyState { get { return State; } set { State = value; } }
        public int TransactionCurrencyStatus { get { return Status; } set { Status = value; } }
    }

    public enum UserQueryState { Active, Inactive }

    public class SetStateUserQueryRequest : SetStateRequest<UserQueryState>
    {
        public UserQueryState UserQueryState { get { return State; } set { State = value; } }
        public int UserQueryStatus { get { return Status; } set { Status = value; } }
    }

    public enum WorkflowState { Draft, Published }

    public class SetStateWorkflowRequest : SetStateRequest<WorkflowState>
    {
        public WorkflowState WorkflowState { get { return State; } set { State = value; } }
        public int WorkflowStatus { get { return Status; } set { Status = value; } }
    }
}
