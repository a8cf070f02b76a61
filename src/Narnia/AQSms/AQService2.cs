namespace Narnia.AQSms {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    
    public partial class AQService2 : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback AQUserGroupDisableOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQUserGroupEnableOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQUserGroupModifyOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQUserGroupSetGroupNameSendOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQUserGroupInfoOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQUserGroupGetMembersOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQUserGroupGetGroupIdOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetUserGroupInfoOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQUserGroupAddMemberOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQUserGroupModifyMemberOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQUserGroupDeleteMemberOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQUserGroupGetMessagesOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetChildAccountChargeInfosOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAddChildAccountOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetChildAccountChargeInfoOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetAccountAttributeOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetInvestigatesOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQInvestigateApplyOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQSpecialSPCodeSendOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQInvestigateResultOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQInvestigateGetMobilesOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQInvestigateFinishOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQInvestigateModifyOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetSignsOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAddSignOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQModifySignOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQDeleteSignOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQUploadContactorsOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQDownloadContactorsOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetPublicTemplateTypesOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetPublicTemplatesOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetRemainingAlarmOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQSetRemainingAlarmOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetBroadcastsOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAddBroadcastOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQModifyBroadcastOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQDeleteBroadcastOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQReceiveBroadcastsOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQUserGroupSendOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQSendNotifyOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetAccApplyVerifyCodeOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQResponseOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQCustomSendOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAlarmSendOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQSendMultiOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQSysSendMultiOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQReceiveOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAccBindingOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAccChangePasswordOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQOperatorInfoOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQCardPayOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQCardPayDirectOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQPayDirectOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAccFeeInfoOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAccPayHistoryOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAccPayHistoryBSOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAccVerifyOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAccVerifyMobileOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAccTypeOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQSetAccountTypeOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAccPresentFeeInfoOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAddOperatorOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetOperatorListOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQModifyOperatorOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQDeleteOperatorOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQOperatorSendIdApplyOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQSetOperatorRemainingOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQOperatorIsAdminOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetOperatorIdOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetOperatorSPCodeInfoOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetUserGroupSPCodeOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQOperatorRemainingOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQOperatorSendIdCancelOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAccApplyOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAccApplyDirectOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQSetQuerySmsTokenOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQReceiveQuerySmsOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetAccountMobileOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQRegetPasswordOperationCompleted;
        
        private System.Threading.SendOrPostCallback CRRegisterOperationCompleted;
        
        private System.Threading.SendOrPostCallback QueryShowADOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAddCalendarRuleOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetCalendarRulesOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQModifyCalendarRuleOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQDeleteCalendarRuleOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQSetPersonMoneyEnabledOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetPersonMoneyInfoOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQSetPersonMoneyAlarmOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQAddPersonMoneyIOOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetPersonMoneyIOsOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQQueryPersonMoneyIOsOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetPersonMoneyInitOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetPersonMoneyTypesOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQGetPersonMoneyTypeTotalsOperationCompleted;
        
        private System.Threading.SendOrPostCallback aqSetPersonMoneyInitOperationCompleted;
        
        private System.Threading.SendOrPostCallback AQUserGroupApplyOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        public AQService2() {
            this.Url = global::Narnia.Properties.Settings.Default.Narnia_AQSms_AQService2;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public event AQUserGroupDisableCompletedEventHandler AQUserGroupDisableCompleted;
        
        public event AQUserGroupEnableCompletedEventHandler AQUserGroupEnableCompleted;
        
        public event AQUserGroupModifyCompletedEventHandler AQUserGroupModifyCompleted;
        
        public event AQUserGroupSetGroupNameSendCompletedEventHandler AQUserGroupSetGroupNameSendCompleted;
        
        public event AQUserGroupInfoCompletedEventHandler AQUserGroupInfoCompleted;
        
        public event AQUserGroupGetMembersCompletedEventHandler AQUserGroupGetMembersCompleted;
        
        public event AQUserGroupGetGroupIdCompletedEventHandler AQUserGroupGetGroupIdCompleted;
        
        public event AQGetUserGroupInfoCompletedEventHandler AQGetUserGroupInfoCompleted;
        
        public event AQUserGroupAddMemberCompletedEventHandler AQUserGroupAddMemberCompleted;
        
        public event AQUserGroupModifyMemberCompletedEventHandler AQUserGroupModifyMemberCompleted;
        
        public event AQUserGroupDeleteMemberCompletedEventHandler AQUserGroupDeleteMemberCompleted;
        
        public event AQUserGroupGetMessagesCompletedEventHandler AQUserGroupGetMessagesCompleted;
        
        public event AQGetChildAccountChargeInfosCompletedEventHandler AQGetChildAccountChargeInfosCompleted;
        
        public event AQAddChildAccountCompletedEventHandler AQAddChildAccountCompleted;
        
        public event AQGetChildAccountChargeInfoCompletedEventHandler AQGetChildAccountChargeInfoCompleted;
        
        public event AQGetAccountAttributeCompletedEventHandler AQGetAccountAttributeCompleted;
        
        public event AQGetInvestigatesCompletedEventHandler AQGetInvestigatesCompleted;
        
        public event AQInvestigateApplyCompletedEventHandler AQInvestigateApplyCompleted;
        
        public event AQSpecialSPCodeSendCompletedEventHandler AQSpecialSPCodeSendCompleted;
        
        public event AQInvestigateResultCompletedEventHandler AQInvestigateResultCompleted;
        
        public event AQInvestigateGetMobilesCompletedEventHandler AQInvestigateGetMobilesCompleted;
        
        public event AQInvestigateFinishCompletedEventHandler AQInvestigateFinishCompleted;
        
        public event AQInvestigateModifyCompletedEventHandler AQInvestigateModifyCompleted;
        
        public event AQGetSignsCompletedEventHandler AQGetSignsCompleted;
        
        public event AQAddSignCompletedEventHandler AQAddSignCompleted;
        
        public event AQModifySignCompletedEventHandler AQModifySignCompleted;
        
        public event AQDeleteSignCompletedEventHandler AQDeleteSignCompleted;
        
        public event AQUploadContactorsCompletedEventHandler AQUploadContactorsCompleted;
        
        public event AQDownloadContactorsCompletedEventHandler AQDownloadContactorsCompleted;
        
        public event AQGetPublicTemplateTypesCompletedEventHandler AQGetPublicTemplateTypesCompleted;
        
        public event AQGetPublicTemplatesCompletedEventHandler AQGetPublicTemplatesCompleted;
        
        public event AQGetRemainingAlarmCompletedEventHandler AQGetRemainingAlarmCompleted;
        
        public event AQSetRemainingAlarmCompletedEventHandler AQSetRemainingAlarmCompleted;
        
        public event AQGetBroadcastsCompletedEventHandler AQGetBroadcastsCompleted;
        
        public event AQAddBroadcastCompletedEventHandler AQAddBroadcastCompleted;
        
        public event AQModifyBroadcastCompletedEventHandler AQModifyBroadcastCompleted;
        
        public event AQDeleteBroadcastCompletedEventHandler AQDeleteBroadcastCompleted;
    }
}
