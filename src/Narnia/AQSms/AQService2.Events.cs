namespace Narnia.AQSms {
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.1433")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="AQService2Soap", Namespace="http://sms.vendor.example/")]
    public partial class AQService2 : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public event AQReceiveBroadcastsCompletedEventHandler AQReceiveBroadcastsCompleted;
        
        /// <remarks/>
        public event AQUserGroupSendCompletedEventHandler AQUserGroupSendCompleted;
        
        /// <remarks/>
        public event AQSendNotifyCompletedEventHandler AQSendNotifyCompleted;
        
        /// <remarks/>
        public event AQGetAccApplyVerifyCodeCompletedEventHandler AQGetAccApplyVerifyCodeCompleted;
        
        /// <remarks/>
        public event AQResponseCompletedEventHandler AQResponseCompleted;
        
        /// <remarks/>
        public event AQCustomSendCompletedEventHandler AQCustomSendCompleted;
        
        /// <remarks/>
        public event AQAlarmSendCompletedEventHandler AQAlarmSendCompleted;

        /// <remarks/>
        public event AQSendMultiCompletedEventHandler AQSendMultiCompleted;
        
        /// <remarks/>
        public event AQSysSendMultiCompletedEventHandler AQSysSendMultiCompleted;
        
        /// <remarks/>
        public event AQReceiveCompletedEventHandler AQReceiveCompleted;
        
        /// <remarks/>
        public event AQAccBindingCompletedEventHandler AQAccBindingCompleted;
        
        /// <remarks/>
        public event AQAccChangePasswordCompletedEventHandler AQAccChangePasswordCompleted;
        
        /// <remarks/>
        public event AQOperatorInfoCompletedEventHandler AQOperatorInfoCompleted;
        
        /// <remarks/>
        public event AQCardPayCompletedEventHandler AQCardPayCompleted;
        
        /// <remarks/>
        public event AQCardPayDirectCompletedEventHandler AQCardPayDirectCompleted;
        
        /// <remarks/>
        public event AQPayDirectCompletedEventHandler AQPayDirectCompleted;
        
        /// <remarks/>
        public event AQAccFeeInfoCompletedEventHandler AQAccFeeInfoCompleted;
        
        /// <remarks/>
        public event AQAccPayHistoryCompletedEventHandler AQAccPayHistoryCompleted;
        
        /// <remarks/>
        public event AQAccPayHistoryBSCompletedEventHandler AQAccPayHistoryBSCompleted;
        
        /// <remarks/>
        public event AQAccVerifyCompletedEventHandler AQAccVerifyCompleted;
        
        /// <remarks/>
        public event AQAccVerifyMobileCompletedEventHandler AQAccVerifyMobileCompleted;
        
        /// <remarks/>
        public event AQAccTypeCompletedEventHandler AQAccTypeCompleted;
        
        /// <remarks/>
        public event AQSetAccountTypeCompletedEventHandler AQSetAccountTypeCompleted;
        
        /// <remarks/>
        public event AQAccPresentFeeInfoCompletedEventHandler AQAccPresentFeeInfoCompleted;
        
        /// <remarks/>
        public event AQAddOperatorCompletedEventHandler AQAddOperatorCompleted;
        
        /// <remarks/>
        public event AQGetOperatorListCompletedEventHandler AQGetOperatorListCompleted;
        
        /// <remarks/>
        public event AQModifyOperatorCompletedEventHandler AQModifyOperatorCompleted;
        
        /// <remarks/>
        public event AQDeleteOperatorCompletedEventHandler AQDeleteOperatorCompleted;
        
        /// <remarks/>
        public event AQOperatorSendIdApplyCompletedEventHandler AQOperatorSendIdApplyCompleted;
        
        /// <remarks/>
        public event AQSetOperatorRemainingCompletedEventHandler AQSetOperatorRemainingCompleted;
        
        /// <remarks/>
        public event AQOperatorIsAdminCompletedEventHandler AQOperatorIsAdminCompleted;
        
        /// <remarks/>
        public event AQGetOperatorIdCompletedEventHandler AQGetOperatorIdCompleted;
        
        /// <remarks/>
        public event AQGetOperatorSPCodeInfoCompletedEventHandler AQGetOperatorSPCodeInfoCompleted;
        
        /// <remarks/>
        public event AQGetUserGroupSPCodeCompletedEventHandler AQGetUserGroupSPCodeCompleted;
        
        /// <remarks/>
        public event AQOperatorRemainingCompletedEventHandler AQOperatorRemainingCompleted;
        
        /// <remarks/>
        public event AQOperatorSendIdCancelCompletedEventHandler AQOperatorSendIdCancelCompleted;
        
        /// <remarks/>
        public event AQAccApplyCompletedEventHandler AQAccApplyCompleted;
        
        /// <remarks/>
        public event AQAccApplyDirectCompletedEventHandler AQAccApplyDirectCompleted;
        
        /// <remarks/>
        public event AQSetQuerySmsTokenCompletedEventHandler AQSetQuerySmsTokenCompleted;
        
        /// <remarks/>
        public event AQReceiveQuerySmsCompletedEventHandler AQReceiveQuerySmsCompleted;
        
        /// <remarks/>
        public event AQGetAccountMobileCompletedEventHandler AQGetAccountMobileCompleted;
        
        /// <remarks/>
        public event AQRegetPasswordCompletedEventHandler AQRegetPasswordCompleted;
        
        /// <remarks/>
        public event CRRegisterCompletedEventHandler CRRegisterCompleted;
        
        /// <remarks/>
        public event QueryShowADCompletedEventHandler QueryShowADCompleted;
        
        /// <remarks/>
        public event AQAddCalendarRuleCompletedEventHandler AQAddCalendarRuleCompleted;
        
        /// <remarks/>
        public event AQGetCalendarRulesCompletedEventHandler AQGetCalendarRulesCompleted;
        
        /// <remarks/>
        public event AQModifyCalendarRuleCompletedEventHandler AQModifyCalendarRuleCompleted;
        
        /// <remarks/>
        public event AQDeleteCalendarRuleCompletedEventHandler AQDeleteCalendarRuleCompleted;
        
        /// <remarks/>
        public event AQSetPersonMoneyEnabledCompletedEventHandler AQSetPersonMoneyEnabledCompleted;
        
        /// <remarks/>
        public event AQGetPersonMoneyInfoCompletedEventHandler AQGetPersonMoneyInfoCompleted;
        
        /// <remarks/>
        public event AQSetPersonMoneyAlarmCompletedEventHandler AQSetPersonMoneyAlarmCompleted;
        
        /// <remarks/>
        public event AQAddPersonMoneyIOCompletedEventHandler AQAddPersonMoneyIOCompleted;
        
        /// <remarks/>
        public event AQGetPersonMoneyIOsCompletedEventHandler AQGetPersonMoneyIOsCompleted;
        
        /// <remarks/>
        public event AQQueryPersonMoneyIOsCompletedEventHandler AQQueryPersonMoneyIOsCompleted;
        
        /// <remarks/>
        public event AQGetPersonMoneyInitCompletedEventHandler AQGetPersonMoneyInitCompleted;
        
        /// <remarks/>
        public event AQGetPersonMoneyTypesCompletedEventHandler AQGetPersonMoneyTypesCompleted;
        
        /// <remarks/>
        public event AQGetPersonMoneyTypeTotalsCompletedEventHandler AQGetPersonMoneyTypeTotalsCompleted;
        
        /// <remarks/>
        public event aqSetPersonMoneyInitCompletedEventHandler aqSetPersonMoneyInitCompleted;
        
        /// <remarks/>
        public event AQUserGroupApplyCompletedEventHandler AQUserGroupApplyCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQUserGroupDisable", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQUserGroupDisable(string Account, string Password, int GroupId, ref string LastError) {
            object[] results = this.Invoke("AQUserGroupDisable", new object[] {
                        Account,
                        Password,
                        GroupId,
                        LastError});
            LastError = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQUserGroupDisableAsync(string Account, string Password, int GroupId, string LastError) {
            this.AQUserGroupDisableAsync(Account, Password, GroupId, LastError, null);
        }
        
        /// <remarks/>
        public void AQUserGroupDisableAsync(string Account, string Password, int GroupId, string LastError, object userState) {
            if ((this.AQUserGroupDisableOperationCompleted == null)) {
                this.AQUserGroupDisableOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQUserGroupDisableOperationCompleted);
            }
            this.InvokeAsync("AQUserGroupDisable", new object[] {
                        Account,
                        Password,
                        GroupId,
                        LastError}, this.AQUserGroupDisableOperationCompleted, userState);
        }
        
        private void OnAQUserGroupDisableOperationCompleted(object arg) {
            if ((this.AQUserGroupDisableCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQUserGroupDisableCompleted(this, new AQUserGroupDisableCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQUserGroupEnable", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQUserGroupEnable(string Account, string Password, ref string SPCode, int GroupId, ref string LastError) {
            object[] results = this.Invoke("AQUserGroupEnable", new object[] {
                        Account,
                        Password,
                        SPCode,
                        GroupId,
                        LastError});
            SPCode = ((string)(results[1]));
            LastError = ((string)(results[2]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQUserGroupEnableAsync(string Account, string Password, string SPCode, int GroupId, string LastError) {
            this.AQUserGroupEnableAsync(Account, Password, SPCode, GroupId, LastError, null);
        }
        
        /// <remarks/>
        public void AQUserGroupEnableAsync(string Account, string Password, string SPCode, int GroupId, string LastError, object userState) {
            if ((this.AQUserGroupEnableOperationCompleted == null)) {
                this.AQUserGroupEnableOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQUserGroupEnableOperationCompleted);
            }
            this.InvokeAsync("AQUserGroupEnable", new object[] {
                        Account,
                        Password,
                        SPCode,
                        GroupId,
                        LastError}, this.AQUserGroupEnableOperationCompleted, userState);
        }
        
        private void OnAQUserGroupEnableOperationCompleted(object arg) {
            if ((this.AQUserGroupEnableCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQUserGroupEnableCompleted(this, new AQUserGroupEnableCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQUserGroupModify", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQUserGroupModify(string Account, string Password, int UserGroupId, string GroupName, ref string LastError) {
            object[] results = this.Invoke("AQUserGroupModify", new object[] {
                        Account,
                        Password,
                        UserGroupId,
                        GroupName,
                        LastError});
            LastError = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQUserGroupModifyAsync(string Account, string Password, int UserGroupId, string GroupName, string LastError) {
            this.AQUserGroupModifyAsync(Account, Password, UserGroupId, GroupName, LastError, null);
        }
        
        /// <remarks/>
        public void AQUserGroupModifyAsync(string Account, string Password, int UserGroupId, string GroupName, string LastError, object userState) {
            if ((this.AQUserGroupModifyOperationCompleted == null)) {
                this.AQUserGroupModifyOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQUserGroupModifyOperationCompleted);
            }
            this.InvokeAsync("AQUserGroupModify", new object[] {
                        Account,
                        Password,
                        UserGroupId,
                        GroupName,
                        LastError}, this.AQUserGroupModifyOperationCompleted, userState);
        }
        
        private void OnAQUserGroupModifyOperationCompleted(object arg) {
            if ((this.AQUserGroupModifyCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQUserGroupModifyCompleted(this, new AQUserGroupModifyCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
    }
}
