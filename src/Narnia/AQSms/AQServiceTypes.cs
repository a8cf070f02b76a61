/*
 * Supplies the types that carry AQService2 SOAP replies back to callers, plus a few client
 * methods. An asynchronous call such as AQAccPayHistoryAsync hands its arguments to InvokeAsync.
 * When the call completes, the protocol runs the stored SendOrPostCallback, which wraps the
 * protocol's InvokeCompletedEventArgs in an operation-specific AQCompletedEventArgs subclass and
 * raises the matching event. A handler reading Results then gets the raw reply array, or the
 * call's error or cancellation thrown at that point. Synchronous calls go through Invoke instead
 * and unpack the returned array by position: the return value first, then the ref values in
 * declaration order.
 */
namespace Narnia.AQSms {
    using System.ComponentModel;
    
    // The rest of the SOAP client AQService2: the completion delegates and event argument
    // classes its events and async calls name, the asynchronous AQAccPayHistory call its short
    // form hands on to, the local-service check its constructor makes, and the two calls the SMS
    // code makes that the other parts lack (AQAccApplyDirect, AQOperatorRemaining).
    public delegate void AQDeleteSignCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    /// <summary>
    /// Like 59 of the 72 delegates here, this one gives its handler only the base
    /// AsyncCompletedEventArgs. The handler sees Error, Cancelled and UserState but no reply
    /// values.
    /// </summary>
    public delegate void AQDownloadContactorsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    /// <summary>
    /// One of the 13 delegates whose argument derives from AQCompletedEventArgs, so its handler can
    /// read the reply array through Results.
    /// </summary>
    public delegate void AQGetAccApplyVerifyCodeCompletedEventHandler(object sender, AQGetAccApplyVerifyCodeCompletedEventArgs e);
    public delegate void AQGetAccountAttributeCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetAccountMobileCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetBroadcastsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetCalendarRulesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetChildAccountChargeInfoCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetChildAccountChargeInfosCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetInvestigatesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetOperatorIdCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetOperatorListCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetOperatorSPCodeInfoCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetPersonMoneyIOsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetPersonMoneyInfoCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetPersonMoneyInitCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetPersonMoneyTypeTotalsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetPersonMoneyTypesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetPublicTemplateTypesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetPublicTemplatesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetRemainingAlarmCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetSignsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetUserGroupInfoCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQGetUserGroupSPCodeCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQInvestigateApplyCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQInvestigateFinishCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQInvestigateGetMobilesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQInvestigateModifyCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQInvestigateResultCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQModifyBroadcastCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQModifyCalendarRuleCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQModifyOperatorCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQModifySignCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    /// <summary>
    /// Typed like AQGetAccApplyVerifyCode: the handler's argument is
    /// AQOperatorInfoCompletedEventArgs and exposes Results. Code raising this event must build
    /// that subclass rather than the base AsyncCompletedEventArgs, or the invocation will not
    /// compile.
    /// </summary>
    public delegate void AQOperatorInfoCompletedEventHandler(object sender, AQOperatorInfoCompletedEventArgs e);
    public delegate void AQOperatorIsAdminCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    /// <summary>
    /// The asynchronous completion of AQOperatorRemaining carries no reply values. The synchronous
    /// AQOperatorRemaining further down is the form that hands back the remaining count, through
    /// its ref parameter.
    /// </summary>
    public delegate void AQOperatorRemainingCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQOperatorSendIdApplyCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQOperatorSendIdCancelCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQPayDirectCompletedEventHandler(object sender, AQPayDirectCompletedEventArgs e);
    public delegate void AQQueryPersonMoneyIOsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    /// <summary>
    /// Both receive events, this one and AQReceiveBroadcasts, pass typed arguments, so their
    /// handlers can read reply values from Results.
    /// </summary>
    public delegate void AQReceiveCompletedEventHandler(object sender, AQReceiveCompletedEventArgs e);
    public delegate void AQReceiveBroadcastsCompletedEventHandler(object sender, AQReceiveBroadcastsCompletedEventArgs e);
    public delegate void AQReceiveQuerySmsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQRegetPasswordCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQResponseCompletedEventHandler(object sender, AQResponseCompletedEventArgs e);
    /// <summary>
    /// The multi-send events, this one and AQSysSendMulti, pass typed arguments whose Results hold
    /// the reply array.
    /// </summary>
    public delegate void AQSendMultiCompletedEventHandler(object sender, AQSendMultiCompletedEventArgs e);
    public delegate void AQSendNotifyCompletedEventHandler(object sender, AQSendNotifyCompletedEventArgs e);
    public delegate void AQSetAccountTypeCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQSetOperatorRemainingCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQSetPersonMoneyAlarmCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQSetPersonMoneyEnabledCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQSetQuerySmsTokenCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQSetRemainingAlarmCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQSpecialSPCodeSendCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQSysSendMultiCompletedEventHandler(object sender, AQSysSendMultiCompletedEventArgs e);
    public delegate void AQUploadContactorsCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQUserGroupAddMemberCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQUserGroupApplyCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQUserGroupDeleteMemberCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    /// <summary>
    /// Enabling and disabling a user group both pass typed arguments. Most other user-group events
    /// here, such as member add, delete and modify, pass only the base type.
    /// </summary>
    public delegate void AQUserGroupDisableCompletedEventHandler(object sender, AQUserGroupDisableCompletedEventArgs e);
    public delegate void AQUserGroupEnableCompletedEventHandler(object sender, AQUserGroupEnableCompletedEventArgs e);
    public delegate void AQUserGroupGetGroupIdCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQUserGroupGetMembersCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQUserGroupGetMessagesCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQUserGroupInfoCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQUserGroupModifyCompletedEventHandler(object sender, AQUserGroupModifyCompletedEventArgs e);
    public delegate void AQUserGroupModifyMemberCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void AQUserGroupSendCompletedEventHandler(object sender, AQUserGroupSendCompletedEventArgs e);
    public delegate void AQUserGroupSetGroupNameSendCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void CRRegisterCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    public delegate void QueryShowADCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    /// <summary>
    /// Its handler gets the base arguments only. Changing a delegate's argument type changes the
    /// signature every subscribed handler must match.
    /// </summary>
    public delegate void aqSetPersonMoneyInitCompletedEventHandler(object sender, AsyncCompletedEventArgs e);
    
    /// <summary>
    /// Base for every operation-specific completion argument: it keeps the reply array alongside
    /// the error, cancel flag and user state that AsyncCompletedEventArgs already holds.
    /// </summary>
    public class AQCompletedEventArgs : AsyncCompletedEventArgs {
        /// <summary>
        /// Set once by the constructor and never reassigned; it is the array the protocol produced,
        /// kept without copying.
        /// </summary>
        private object[] results;
        /// <summary>
        /// Internal, so only code in this assembly, such as the AQService2 completion callbacks,
        /// can build these arguments; handlers receive them but cannot create them.
        /// </summary>
        internal AQCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }
        public object[] Results {
            get {
                // RaiseExceptionIfNecessary throws a TargetInvocationException wrapping Error when
                // the call failed, and an InvalidOperationException when it was cancelled. A
                // handler that checks Error and Cancelled first avoids the throw.
                this.RaiseExceptionIfNecessary();
                // Returns the stored array itself, so a handler that changes an element changes it
                // for every later handler of the same event.
                return this.results;
            }
        }
    }
    /// <summary>
    /// Each subclass adds no members and passes all four values straight to the base. Only the type
    /// differs, which lets each operation's event name its own argument type.
    /// </summary>
    public class AQAccApplyCompletedEventArgs : AQCompletedEventArgs { internal AQAccApplyCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQAccBindingCompletedEventArgs : AQCompletedEventArgs { internal AQAccBindingCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQAccChangePasswordCompletedEventArgs : AQCompletedEventArgs { internal AQAccChangePasswordCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQAccFeeInfoCompletedEventArgs : AQCompletedEventArgs { internal AQAccFeeInfoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    /// <summary>
    /// Built by OnAQAccPayHistoryOperationCompleted from the protocol's InvokeCompletedEventArgs;
    /// its Results is that object's Results array, unchanged.
    /// </summary>
    public class AQAccPayHistoryCompletedEventArgs : AQCompletedEventArgs { internal AQAccPayHistoryCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQAccPayHistoryBSCompletedEventArgs : AQCompletedEventArgs { internal AQAccPayHistoryBSCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQAccPresentFeeInfoCompletedEventArgs : AQCompletedEventArgs { internal AQAccPresentFeeInfoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQAccTypeCompletedEventArgs : AQCompletedEventArgs { internal AQAccTypeCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQAccVerifyCompletedEventArgs : AQCompletedEventArgs { internal AQAccVerifyCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQAccVerifyMobileCompletedEventArgs : AQCompletedEventArgs { internal AQAccVerifyMobileCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQAddBroadcastCompletedEventArgs : AQCompletedEventArgs { internal AQAddBroadcastCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQAddCalendarRuleCompletedEventArgs : AQCompletedEventArgs { internal AQAddCalendarRuleCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQAddChildAccountCompletedEventArgs : AQCompletedEventArgs { internal AQAddChildAccountCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQAddOperatorCompletedEventArgs : AQCompletedEventArgs { internal AQAddOperatorCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQAddPersonMoneyIOCompletedEventArgs : AQCompletedEventArgs { internal AQAddPersonMoneyIOCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQAddSignCompletedEventArgs : AQCompletedEventArgs { internal AQAddSignCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQAlarmSendCompletedEventArgs : AQCompletedEventArgs { internal AQAlarmSendCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQCardPayCompletedEventArgs : AQCompletedEventArgs { internal AQCardPayCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQCardPayDirectCompletedEventArgs : AQCompletedEventArgs { internal AQCardPayDirectCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQCustomSendCompletedEventArgs : AQCompletedEventArgs { internal AQCustomSendCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQDeleteBroadcastCompletedEventArgs : AQCompletedEventArgs { internal AQDeleteBroadcastCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQDeleteCalendarRuleCompletedEventArgs : AQCompletedEventArgs { internal AQDeleteCalendarRuleCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQDeleteOperatorCompletedEventArgs : AQCompletedEventArgs { internal AQDeleteOperatorCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQGetAccApplyVerifyCodeCompletedEventArgs : AQCompletedEventArgs { internal AQGetAccApplyVerifyCodeCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQOperatorInfoCompletedEventArgs : AQCompletedEventArgs { internal AQOperatorInfoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQPayDirectCompletedEventArgs : AQCompletedEventArgs { internal AQPayDirectCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQReceiveCompletedEventArgs : AQCompletedEventArgs { internal AQReceiveCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQReceiveBroadcastsCompletedEventArgs : AQCompletedEventArgs { internal AQReceiveBroadcastsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQResponseCompletedEventArgs : AQCompletedEventArgs { internal AQResponseCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    /// <summary>
    /// The argument type of AQSendMultiCompletedEventHandler; as with its siblings, reading Results
    /// rethrows a failed or cancelled send.
    /// </summary>
    public class AQSendMultiCompletedEventArgs : AQCompletedEventArgs { internal AQSendMultiCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQSendNotifyCompletedEventArgs : AQCompletedEventArgs { internal AQSendNotifyCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQSysSendMultiCompletedEventArgs : AQCompletedEventArgs { internal AQSysSendMultiCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQUserGroupDisableCompletedEventArgs : AQCompletedEventArgs { internal AQUserGroupDisableCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQUserGroupEnableCompletedEventArgs : AQCompletedEventArgs { internal AQUserGroupEnableCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    public class AQUserGroupModifyCompletedEventArgs : AQCompletedEventArgs { internal AQUserGroupModifyCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    /// <summary>
    /// The argument type of AQUserGroupSendCompletedEventHandler; its Results is the reply array of
    /// the group send.
    /// </summary>
    public class AQUserGroupSendCompletedEventArgs : AQCompletedEventArgs { internal AQUserGroupSendCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(results, exception, cancelled, userState) { } }
    
    public partial class AQService2 {
        
        /// <summary>
        /// Starts AQAccPayHistory without blocking and returns at once. The outcome arrives only
        /// through the AQAccPayHistoryCompleted event, raised via
        /// OnAQAccPayHistoryOperationCompleted. userState comes back unchanged in the event
        /// arguments, so a caller with several calls outstanding can tell the replies apart.
        /// </summary>
        public void AQAccPayHistoryAsync(string Account, string Password, string BeginDate, string EndDate, string Hist, string LastError, object userState) {
            // The callback is created on the first call and reused after that, so every call of
            // this method shares the one delegate stored in AQAccPayHistoryOperationCompleted.
            if ((this.AQAccPayHistoryOperationCompleted == null)) {
                this.AQAccPayHistoryOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQAccPayHistoryOperationCompleted);
            }
            // The operation name must match the method that carries the SOAP metadata, and the
            // array is matched to that method's parameters by position. The six values therefore
            // keep this order: Account, Password, BeginDate, EndDate, Hist, LastError.
            this.InvokeAsync("AQAccPayHistory", new object[] {
                        Account,
                        Password,
                        BeginDate,
                        EndDate,
                        Hist,
                        LastError}, this.AQAccPayHistoryOperationCompleted, userState);
        }
        
        /// <summary>
        /// Runs when the protocol reports completion; arg is the protocol's
        /// InvokeCompletedEventArgs, which is why the cast below holds.
        /// </summary>
        private void OnAQAccPayHistoryOperationCompleted(object arg) {
            // With no subscriber, the reply, and any error in it, is dropped silently, so a
            // handler has to be attached before the call completes.
            if ((this.AQAccPayHistoryCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // Re-wraps the four values in the typed arguments, so the handler reaches the
                // reply through Results, which rethrows the error or cancellation.
                this.AQAccPayHistoryCompleted(this, new AQAccPayHistoryCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        // A service reached by a host name of this machine is a local one, called with the
        // default credentials.
        private bool IsLocalFileSystemWebService(string url) {
            // A null or empty URL counts as not local instead of reaching the Uri constructor.
            if (string.IsNullOrEmpty(url)) {
                return false;
            }
            return new System.Uri(url).IsLoopback;
        }
        
        /// <summary>
        /// Literal use with Wrapped parameters puts Account and Password inside one element named
        /// after the operation, in the given namespace. The first argument is the SOAPAction value
        /// sent with the request.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQAccApplyDirect", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void AQAccApplyDirect(string Account, string Password) {
            // The reply values are discarded; a failure surfaces only as the exception Invoke
            // throws, such as a SoapException for a fault reply.
            this.Invoke("AQAccApplyDirect", new object[] {
                        Account,
                        Password});
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQOperatorRemaining", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQOperatorRemaining(string Account, string Password, ref int Remaining, ref string LastError) {
            // Remaining and LastError are ref parameters, so their current values are sent as well
            // as read back.
            object[] results = this.Invoke("AQOperatorRemaining", new object[] {
                        Account,
                        Password,
                        Remaining,
                        LastError});
            // Invoke returns the return value at index 0 and then the ref values in declaration
            // order, so index 1 is Remaining and index 2 is LastError. Both are copied back before
            // the result is returned.
            Remaining = ((int)(results[1]));
            LastError = ((string)(results[2]));
            // The bool reply is the method's result; the caller reads the count and the message
            // from its ref arguments after the call.
            return ((bool)(results[0]));
        }
    }
}
