/*
 * Wraps calls to a remote SOAP messaging service so that each operation can be called in three
 * ways: a blocking method, an async starter with or without a caller state object, and a private
 * completion handler. The blocking form gives Invoke the operation name and an argument array.
 * Invoke sends them as a document/literal wrapped request and returns an object array with the
 * return value first and then each ref argument in declaration order, which the method copies back
 * into its ref parameters. The async form caches one SendOrPostCallback per operation in an
 * instance field and passes it to InvokeAsync; that callback later raises the matching Completed
 * event with the results, any error, the cancel flag and the caller's state. The name string given
 * to Invoke or InvokeAsync must match the attributed method's name, because the base class looks
 * the operation up by that name. Warning 1591, for public members without XML documentation, is
 * turned off for this file and restored at its end.
 */
#pragma warning disable 1591

namespace Narnia.AQSms {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.ComponentModel;
    
    
    public partial class AQService2 : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// Runs when an AQDeleteBroadcast request started through InvokeAsync finishes. The base
        /// class always passes an InvokeCompletedEventArgs as arg when this is registered as the
        /// InvokeAsync callback, so the cast below holds.
        /// </summary>
        private void OnAQDeleteBroadcastOperationCompleted(object arg) {
            // With no subscriber, the finished call's results, error and cancel flag are dropped
            // without notice, and nothing is thrown back to the code that started the call.
            if ((this.AQDeleteBroadcastCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // The four parts of the outcome are passed unchanged into the typed event
                // arguments. A failed call reports its exception through Error here rather than by
                // throwing on this path.
                this.AQDeleteBroadcastCompleted(this, new AQDeleteBroadcastCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQReceiveBroadcasts", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQReceiveBroadcasts(string Account, string Password, ref string Data, ref string LastError) {
            // Blocks until the reply arrives. Transport or SOAP faults surface as exceptions from
            // Invoke, and in that case the two assignments below never run, so Data and LastError
            // keep the values the caller passed in.
            object[] results = this.Invoke("AQReceiveBroadcasts", new object[] {
                        Account,
                        Password,
                        Data,
                        LastError});
            // The reply array is ordered as return value, then ref arguments in declaration order.
            // For this call it holds {bool, Data, LastError}, so index 1 is Data and index 2 is
            // LastError.
            Data = ((string)(results[1]));
            // Assigned after Data. Both ref parameters are set only once Invoke has returned
            // normally.
            LastError = ((string)(results[2]));
            // Unboxing to bool requires a boolean in the first slot. A null there would throw
            // NullReferenceException, and any other type would throw InvalidCastException.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQReceiveBroadcastsAsync(string Account, string Password, string Data, string LastError) {
            // Forwards with a null user state, so the completed handler receives null as
            // UserState. The string arguments go by value here, and updated Data and LastError
            // reach the caller only through the completed event's results.
            this.AQReceiveBroadcastsAsync(Account, Password, Data, LastError, null);
        }
        
        /// <remarks/>
        public void AQReceiveBroadcastsAsync(string Account, string Password, string Data, string LastError, object userState) {
            // The callback delegate is built the first time this operation runs asynchronously on
            // this client instance and kept in this field, so later calls reuse the same delegate.
            if ((this.AQReceiveBroadcastsOperationCompleted == null)) {
                this.AQReceiveBroadcastsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQReceiveBroadcastsOperationCompleted);
            }
            // InvokeAsync returns at once while the request runs in the background. The cached
            // callback later receives the outcome through the synchronization context captured
            // when the call began.
            this.InvokeAsync("AQReceiveBroadcasts", new object[] {
                        Account,
                        Password,
                        Data,
                        LastError}, this.AQReceiveBroadcastsOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQReceiveBroadcasts. Its Results array has the same layout as the
        /// blocking call's: {bool, Data, LastError}.
        /// </summary>
        private void OnAQReceiveBroadcastsOperationCompleted(object arg) {
            // If no handler is attached, the received Data and any error are discarded.
            if ((this.AQReceiveBroadcastsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                // Passes the raw Results array on without unpacking it. Reading Data or LastError
                // from it is left to the typed event arguments or their consumer.
                this.AQReceiveBroadcastsCompleted(this, new AQReceiveBroadcastsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQUserGroupSend", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQUserGroupSend(string Account, string Password, int UserGroupId, string Content, ref string LastError) {
            // UserGroupId is boxed into the argument array as an int and sent as an integer
            // element. Content and the credentials are sent as strings exactly as given, with no
            // checks on this side.
            object[] results = this.Invoke("AQUserGroupSend", new object[] {
                        Account,
                        Password,
                        UserGroupId,
                        Content,
                        LastError});
            // LastError is the only ref parameter, so the reply is {bool, LastError} and it sits
            // at index 1. For example, a reply of {false, "text"} sets LastError to "text" and
            // returns false.
            LastError = ((string)(results[1]));
            // The return value is always the first element, whatever the number of ref parameters.
            return ((bool)(results[0]));
        }

        public void AQUserGroupSendAsync(string Account, string Password, int UserGroupId, string Content, string LastError) {
            // Forwards with a null user state. The caller's LastError value is sent with the
            // request, but no value is written back through this overload.
            this.AQUserGroupSendAsync(Account, Password, UserGroupId, Content, LastError, null);
        }
        
        /// <remarks/>
        public void AQUserGroupSendAsync(string Account, string Password, int UserGroupId, string Content, string LastError, object userState) {
            // Lazily builds the callback that OnAQUserGroupSendOperationCompleted handles. It is
            // built once and then reused for every later AQUserGroupSend async call on this
            // instance.
            if ((this.AQUserGroupSendOperationCompleted == null)) {
                this.AQUserGroupSendOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQUserGroupSendOperationCompleted);
            }
            // Sends the same five values as the blocking call, in the same order. The order must
            // match the blocking method's parameter list, because the base class maps array
            // positions to that method's parameters.
            this.InvokeAsync("AQUserGroupSend", new object[] {
                        Account,
                        Password,
                        UserGroupId,
                        Content,
                        LastError}, this.AQUserGroupSendOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQUserGroupSend. Its Results array is {bool, LastError}.
        /// </summary>
        private void OnAQUserGroupSendOperationCompleted(object arg) {
            // With no subscriber the outcome is dropped, including any exception stored in Error.
            if ((this.AQUserGroupSendCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQUserGroupSendCompleted(this, new AQUserGroupSendCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQSendNotify", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQSendNotify(string Account, string Password, string RecvNo, string Content, string LastError) {
            // Here LastError is a plain by-value parameter, not ref, so the reply carries only the
            // return value back. The results array is read at index 0 only, and LastError is sent
            // but never updated.
            object[] results = this.Invoke("AQSendNotify", new object[] {
                        Account,
                        Password,
                        RecvNo,
                        Content,
                        LastError});
            // This is the only element read, because the method has no ref parameters to fill.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQSendNotifyAsync(string Account, string Password, string RecvNo, string Content, string LastError) {
            // Forwards with a null user state to the overload that takes one.
            this.AQSendNotifyAsync(Account, Password, RecvNo, Content, LastError, null);
        }
        
        /// <remarks/>
        public void AQSendNotifyAsync(string Account, string Password, string RecvNo, string Content, string LastError, object userState) {
            // Caches the AQSendNotify callback delegate on first use.
            if ((this.AQSendNotifyOperationCompleted == null)) {
                this.AQSendNotifyOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQSendNotifyOperationCompleted);
            }
            // Starts AQSendNotify in the background with the same five values the blocking call
            // sends.
            this.InvokeAsync("AQSendNotify", new object[] {
                        Account,
                        Password,
                        RecvNo,
                        Content,
                        LastError}, this.AQSendNotifyOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQSendNotify. Its Results array holds just the boolean return
        /// value.
        /// </summary>
        private void OnAQSendNotifyOperationCompleted(object arg) {
            // Does nothing when no handler is attached to AQSendNotifyCompleted.
            if ((this.AQSendNotifyCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQSendNotifyCompleted(this, new AQSendNotifyCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQGetAccApplyVerifyCode", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQGetAccApplyVerifyCode(string Mobile, ref string LastError) {
            // This operation takes no Account or Password; the request carries only Mobile and the
            // caller's LastError value.
            object[] results = this.Invoke("AQGetAccApplyVerifyCode", new object[] {
                        Mobile,
                        LastError});
            // With LastError as the single ref parameter, the reply is {bool, LastError}, so index
            // 1 holds the returned error text.
            LastError = ((string)(results[1]));
            // Returns the service's boolean. When Invoke throws, LastError is left as the caller
            // passed it.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQGetAccApplyVerifyCodeAsync(string Mobile, string LastError) {
            // Forwards with a null user state to the three-argument overload.
            this.AQGetAccApplyVerifyCodeAsync(Mobile, LastError, null);
        }
        
        /// <remarks/>
        public void AQGetAccApplyVerifyCodeAsync(string Mobile, string LastError, object userState) {
            // Builds and caches the callback for AQGetAccApplyVerifyCode once per client instance.
            if ((this.AQGetAccApplyVerifyCodeOperationCompleted == null)) {
                this.AQGetAccApplyVerifyCodeOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQGetAccApplyVerifyCodeOperationCompleted);
            }
            // Only Mobile and LastError are sent, matching the two-parameter blocking method.
            this.InvokeAsync("AQGetAccApplyVerifyCode", new object[] {
                        Mobile,
                        LastError}, this.AQGetAccApplyVerifyCodeOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQGetAccApplyVerifyCode. Its Results array is {bool, LastError}.
        /// </summary>
        private void OnAQGetAccApplyVerifyCodeOperationCompleted(object arg) {
            // No subscriber means the verification outcome is dropped.
            if ((this.AQGetAccApplyVerifyCodeCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQGetAccApplyVerifyCodeCompleted(this, new AQGetAccApplyVerifyCodeCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQResponse", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQResponse(string Account, string Password, string RecvNo, string Content, ref string LastError) {
            // Sends credentials, the RecvNo and Content strings, and the caller's LastError value
            // in that order.
            object[] results = this.Invoke("AQResponse", new object[] {
                        Account,
                        Password,
                        RecvNo,
                        Content,
                        LastError});
            // LastError is the only ref argument, so it is read from index 1 even though it is the
            // fifth value sent.
            LastError = ((string)(results[1]));
            // The boolean at index 0 is returned once LastError has been copied back.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQResponseAsync(string Account, string Password, string RecvNo, string Content, string LastError) {
            // Forwards with a null user state.
            this.AQResponseAsync(Account, Password, RecvNo, Content, LastError, null);
        }
        
        /// <remarks/>
        public void AQResponseAsync(string Account, string Password, string RecvNo, string Content, string LastError, object userState) {
            // Caches the AQResponse callback delegate the first time it is needed.
            if ((this.AQResponseOperationCompleted == null)) {
                this.AQResponseOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQResponseOperationCompleted);
            }
            // Starts the same five-value request in the background. Its results come back through
            // OnAQResponseOperationCompleted.
            this.InvokeAsync("AQResponse", new object[] {
                        Account,
                        Password,
                        RecvNo,
                        Content,
                        LastError}, this.AQResponseOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQResponse. Its Results array is {bool, LastError}.
        /// </summary>
        private void OnAQResponseOperationCompleted(object arg) {
            // The outcome is discarded when AQResponseCompleted has no handlers.
            if ((this.AQResponseCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQResponseCompleted(this, new AQResponseCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQCustomSend", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQCustomSend(string Account, string Password, string RecvNo, string Content, string SendID, ref string LastError) {
            // Six values go out, with SendID passed by value and sent unchanged, so the caller
            // supplies whatever identifier the service expects.
            object[] results = this.Invoke("AQCustomSend", new object[] {
                        Account,
                        Password,
                        RecvNo,
                        Content,
                        SendID,
                        LastError});
            // Positions in the reply count only the return value and ref arguments. LastError is
            // the sixth value sent but the only ref one, so it is results[1], not results[6].
            LastError = ((string)(results[1]));
            // The boolean result is unboxed from index 0.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQCustomSendAsync(string Account, string Password, string RecvNo, string Content, string SendID, string LastError) {
            // Forwards with a null user state to the seven-argument overload.
            this.AQCustomSendAsync(Account, Password, RecvNo, Content, SendID, LastError, null);
        }
        
        /// <remarks/>
        public void AQCustomSendAsync(string Account, string Password, string RecvNo, string Content, string SendID, string LastError, object userState) {
            // Lazily creates the AQCustomSend callback and keeps it for reuse.
            if ((this.AQCustomSendOperationCompleted == null)) {
                this.AQCustomSendOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQCustomSendOperationCompleted);
            }
            // The argument order here must stay the same as the blocking AQCustomSend parameters,
            // or values would be bound to the wrong request elements.
            this.InvokeAsync("AQCustomSend", new object[] {
                        Account,
                        Password,
                        RecvNo,
                        Content,
                        SendID,
                        LastError}, this.AQCustomSendOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQCustomSend. Its Results array is {bool, LastError}.
        /// </summary>
        private void OnAQCustomSendOperationCompleted(object arg) {
            // With no subscriber the send outcome is lost.
            if ((this.AQCustomSendCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQCustomSendCompleted(this, new AQCustomSendCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQAlarmSend", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQAlarmSend(string Account, string Password, string RecvNo, string Content, string SendID, ref string LastError) {
            // Same parameter list and reply layout as AQCustomSend. The two differ only in the
            // operation name, and so in the SOAP action sent.
            object[] results = this.Invoke("AQAlarmSend", new object[] {
                        Account,
                        Password,
                        RecvNo,
                        Content,
                        SendID,
                        LastError});
            // As in AQCustomSend, the single ref argument LastError is at index 1.
            LastError = ((string)(results[1]));
            // Returns the boolean from index 0.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQAlarmSendAsync(string Account, string Password, string RecvNo, string Content, string SendID, string LastError) {
            // Forwards with a null user state.
            this.AQAlarmSendAsync(Account, Password, RecvNo, Content, SendID, LastError, null);
        }
        
        /// <remarks/>
        public void AQAlarmSendAsync(string Account, string Password, string RecvNo, string Content, string SendID, string LastError, object userState) {
            // Caches the AQAlarmSend callback on first async use.
            if ((this.AQAlarmSendOperationCompleted == null)) {
                this.AQAlarmSendOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQAlarmSendOperationCompleted);
            }
            // Sends the six values in the background under the AQAlarmSend operation name.
            this.InvokeAsync("AQAlarmSend", new object[] {
                        Account,
                        Password,
                        RecvNo,
                        Content,
                        SendID,
                        LastError}, this.AQAlarmSendOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQAlarmSend. Its Results array is {bool, LastError}.
        /// </summary>
        private void OnAQAlarmSendOperationCompleted(object arg) {
            // No handler attached means the result is dropped.
            if ((this.AQAlarmSendCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQAlarmSendCompleted(this, new AQAlarmSendCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQSendMulti", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQSendMulti(string Account, string Password, string RecvNo, string Content, string Comment, string SendID, ref string LastError) {
            // The longest argument list in this group, with seven values including Comment and
            // SendID, all sent as strings in declaration order.
            object[] results = this.Invoke("AQSendMulti", new object[] {
                        Account,
                        Password,
                        RecvNo,
                        Content,
                        Comment,
                        SendID,
                        LastError});
            // Even with seven arguments, the reply is {bool, LastError}, because only LastError is
            // ref.
            LastError = ((string)(results[1]));
            // Returns the boolean from the first slot.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQSendMultiAsync(string Account, string Password, string RecvNo, string Content, string Comment, string SendID, string LastError) {
            // Forwards with a null user state to the eight-argument overload.
            this.AQSendMultiAsync(Account, Password, RecvNo, Content, Comment, SendID, LastError, null);
        }
        
        /// <remarks/>
        public void AQSendMultiAsync(string Account, string Password, string RecvNo, string Content, string Comment, string SendID, string LastError, object userState) {
            // Builds the AQSendMulti callback once per instance.
            if ((this.AQSendMultiOperationCompleted == null)) {
                this.AQSendMultiOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQSendMultiOperationCompleted);
            }
            // Background form of AQSendMulti, sending the same seven values.
            this.InvokeAsync("AQSendMulti", new object[] {
                        Account,
                        Password,
                        RecvNo,
                        Content,
                        Comment,
                        SendID,
                        LastError}, this.AQSendMultiOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQSendMulti. Its Results array is {bool, LastError}.
        /// </summary>
        private void OnAQSendMultiOperationCompleted(object arg) {
            // Does nothing without a subscriber.
            if ((this.AQSendMultiCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQSendMultiCompleted(this, new AQSendMultiCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQSysSendMulti", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQSysSendMulti(string Account, string Password, string RecvNo, string Content, string Comment, ref string LastError) {
            // Like AQSendMulti but without SendID, so six values are sent.
            object[] results = this.Invoke("AQSysSendMulti", new object[] {
                        Account,
                        Password,
                        RecvNo,
                        Content,
                        Comment,
                        LastError});
            // LastError, the only ref argument, is read from index 1.
            LastError = ((string)(results[1]));
            // Returns the boolean at index 0.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQSysSendMultiAsync(string Account, string Password, string RecvNo, string Content, string Comment, string LastError) {
            // Forwards with a null user state.
            this.AQSysSendMultiAsync(Account, Password, RecvNo, Content, Comment, LastError, null);
        }
        
        /// <remarks/>
        public void AQSysSendMultiAsync(string Account, string Password, string RecvNo, string Content, string Comment, string LastError, object userState) {
            // Caches the AQSysSendMulti callback delegate.
            if ((this.AQSysSendMultiOperationCompleted == null)) {
                this.AQSysSendMultiOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQSysSendMultiOperationCompleted);
            }
            // Starts AQSysSendMulti asynchronously with the same six values.
            this.InvokeAsync("AQSysSendMulti", new object[] {
                        Account,
                        Password,
                        RecvNo,
                        Content,
                        Comment,
                        LastError}, this.AQSysSendMultiOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQSysSendMulti. Its Results array is {bool, LastError}.
        /// </summary>
        private void OnAQSysSendMultiOperationCompleted(object arg) {
            // The outcome is dropped when no handler is attached.
            if ((this.AQSysSendMultiCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQSysSendMultiCompleted(this, new AQSysSendMultiCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQReceive", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQReceive(string Account, string Password, ref string Messages, ref string LastError) {
            // Messages and LastError are both ref, so the caller's current values are sent and
            // then replaced by the reply's values.
            object[] results = this.Invoke("AQReceive", new object[] {
                        Account,
                        Password,
                        Messages,
                        LastError});
            // With two ref arguments the reply is {bool, Messages, LastError}, so Messages is at
            // index 1.
            Messages = ((string)(results[1]));
            // LastError comes after Messages, at index 2, because ref values follow declaration
            // order.
            LastError = ((string)(results[2]));
            // Returns the boolean once both ref parameters are set.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQReceiveAsync(string Account, string Password, string Messages, string LastError) {
            // Forwards with a null user state. The received Messages arrive only through the
            // completed event.
            this.AQReceiveAsync(Account, Password, Messages, LastError, null);
        }
        
        /// <remarks/>
        public void AQReceiveAsync(string Account, string Password, string Messages, string LastError, object userState) {
            // Caches the AQReceive callback on first use.
            if ((this.AQReceiveOperationCompleted == null)) {
                this.AQReceiveOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQReceiveOperationCompleted);
            }
            // Sends the four values in the background. The reply array has the same three-element
            // layout as the blocking call.
            this.InvokeAsync("AQReceive", new object[] {
                        Account,
                        Password,
                        Messages,
                        LastError}, this.AQReceiveOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQReceive. Its Results array is {bool, Messages, LastError}.
        /// </summary>
        private void OnAQReceiveOperationCompleted(object arg) {
            // No subscriber means any received messages are discarded.
            if ((this.AQReceiveCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQReceiveCompleted(this, new AQReceiveCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQAccBinding", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQAccBinding(string Account, string Password, string Phones, ref string LastError) {
            // Phones is sent as a single string, with no splitting or checks on this side.
            object[] results = this.Invoke("AQAccBinding", new object[] {
                        Account,
                        Password,
                        Phones,
                        LastError});
            // LastError alone is ref, so it is read from index 1.
            LastError = ((string)(results[1]));
            // Returns the boolean from index 0.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQAccBindingAsync(string Account, string Password, string Phones, string LastError) {
            // Forwards with a null user state.
            this.AQAccBindingAsync(Account, Password, Phones, LastError, null);
        }
        
        /// <remarks/>
        public void AQAccBindingAsync(string Account, string Password, string Phones, string LastError, object userState) {
            // Builds the AQAccBinding callback once per instance.
            if ((this.AQAccBindingOperationCompleted == null)) {
                this.AQAccBindingOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQAccBindingOperationCompleted);
            }
            // Background form of AQAccBinding, using the same four values.
            this.InvokeAsync("AQAccBinding", new object[] {
                        Account,
                        Password,
                        Phones,
                        LastError}, this.AQAccBindingOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQAccBinding. Its Results array is {bool, LastError}.
        /// </summary>
        private void OnAQAccBindingOperationCompleted(object arg) {
            // Outcome discarded when there is no handler.
            if ((this.AQAccBindingCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQAccBindingCompleted(this, new AQAccBindingCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQAccChangePassword", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQAccChangePassword(string Account, string Password, string NewPassword, ref string LastError) {
            // Sends both the current Password and NewPassword in the same request.
            object[] results = this.Invoke("AQAccChangePassword", new object[] {
                        Account,
                        Password,
                        NewPassword,
                        LastError});
            // LastError, the only ref argument, is at index 1.
            LastError = ((string)(results[1]));
            // Returns the boolean from index 0.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQAccChangePasswordAsync(string Account, string Password, string NewPassword, string LastError) {
            // Forwards with a null user state.
            this.AQAccChangePasswordAsync(Account, Password, NewPassword, LastError, null);
        }
        
        /// <remarks/>
        public void AQAccChangePasswordAsync(string Account, string Password, string NewPassword, string LastError, object userState) {
            // Caches the AQAccChangePassword callback on first async use.
            if ((this.AQAccChangePasswordOperationCompleted == null)) {
                this.AQAccChangePasswordOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQAccChangePasswordOperationCompleted);
            }
            // Sends the same four values as the blocking call, in the background.
            this.InvokeAsync("AQAccChangePassword", new object[] {
                        Account,
                        Password,
                        NewPassword,
                        LastError}, this.AQAccChangePasswordOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQAccChangePassword. Its Results array is {bool, LastError}.
        /// </summary>
        private void OnAQAccChangePasswordOperationCompleted(object arg) {
            // No subscriber means the outcome is dropped.
            if ((this.AQAccChangePasswordCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQAccChangePasswordCompleted(this, new AQAccChangePasswordCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQOperatorInfo", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQOperatorInfo(string Account, string Password, ref string OperatorInfo, ref string LastError) {
            // OperatorInfo is ref, so whatever the caller passes is sent and then replaced by the
            // reply's value.
            object[] results = this.Invoke("AQOperatorInfo", new object[] {
                        Account,
                        Password,
                        OperatorInfo,
                        LastError});
            // With two ref arguments, OperatorInfo is index 1 and LastError index 2.
            OperatorInfo = ((string)(results[1]));
            // LastError follows OperatorInfo in the reply.
            LastError = ((string)(results[2]));
            // Returns the boolean at index 0.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQOperatorInfoAsync(string Account, string Password, string OperatorInfo, string LastError) {
            // Forwards with a null user state.
            this.AQOperatorInfoAsync(Account, Password, OperatorInfo, LastError, null);
        }
        
        /// <remarks/>
        public void AQOperatorInfoAsync(string Account, string Password, string OperatorInfo, string LastError, object userState) {
            // Caches the AQOperatorInfo callback delegate.
            if ((this.AQOperatorInfoOperationCompleted == null)) {
                this.AQOperatorInfoOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQOperatorInfoOperationCompleted);
            }
            // Starts AQOperatorInfo asynchronously. The Results array comes back as {bool,
            // OperatorInfo, LastError}.
            this.InvokeAsync("AQOperatorInfo", new object[] {
                        Account,
                        Password,
                        OperatorInfo,
                        LastError}, this.AQOperatorInfoOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQOperatorInfo.
        /// </summary>
        private void OnAQOperatorInfoOperationCompleted(object arg) {
            // Does nothing when AQOperatorInfoCompleted has no handlers.
            if ((this.AQOperatorInfoCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQOperatorInfoCompleted(this, new AQOperatorInfoCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQCardPay", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQCardPay(string Account, string Password, string CardNo, string CardPassword, ref string LastError) {
            // CardNo and CardPassword are sent as given, alongside the account credentials.
            object[] results = this.Invoke("AQCardPay", new object[] {
                        Account,
                        Password,
                        CardNo,
                        CardPassword,
                        LastError});
            // LastError, the single ref argument, is read from index 1.
            LastError = ((string)(results[1]));
            // Returns the boolean from index 0.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQCardPayAsync(string Account, string Password, string CardNo, string CardPassword, string LastError) {
            // Forwards with a null user state.
            this.AQCardPayAsync(Account, Password, CardNo, CardPassword, LastError, null);
        }
        
        /// <remarks/>
        public void AQCardPayAsync(string Account, string Password, string CardNo, string CardPassword, string LastError, object userState) {
            // Builds the AQCardPay callback once per instance.
            if ((this.AQCardPayOperationCompleted == null)) {
                this.AQCardPayOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQCardPayOperationCompleted);
            }
            // Background form of AQCardPay, using the same five values.
            this.InvokeAsync("AQCardPay", new object[] {
                        Account,
                        Password,
                        CardNo,
                        CardPassword,
                        LastError}, this.AQCardPayOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQCardPay. Its Results array is {bool, LastError}.
        /// </summary>
        private void OnAQCardPayOperationCompleted(object arg) {
            // Outcome dropped when there is no subscriber.
            if ((this.AQCardPayCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQCardPayCompleted(this, new AQCardPayCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQCardPayDirect", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQCardPayDirect(string Account, string Password, string CardNo, string CardPassword, ref string LastError) {
            // Same parameters and reply layout as AQCardPay. The operation name is the only
            // difference.
            object[] results = this.Invoke("AQCardPayDirect", new object[] {
                        Account,
                        Password,
                        CardNo,
                        CardPassword,
                        LastError});
            // LastError comes back at index 1.
            LastError = ((string)(results[1]));
            // Returns the boolean from index 0.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQCardPayDirectAsync(string Account, string Password, string CardNo, string CardPassword, string LastError) {
            // Forwards with a null user state.
            this.AQCardPayDirectAsync(Account, Password, CardNo, CardPassword, LastError, null);
        }
        
        /// <remarks/>
        public void AQCardPayDirectAsync(string Account, string Password, string CardNo, string CardPassword, string LastError, object userState) {
            // Caches the AQCardPayDirect callback on first use.
            if ((this.AQCardPayDirectOperationCompleted == null)) {
                this.AQCardPayDirectOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQCardPayDirectOperationCompleted);
            }
            // Sends the five values in the background under the AQCardPayDirect name.
            this.InvokeAsync("AQCardPayDirect", new object[] {
                        Account,
                        Password,
                        CardNo,
                        CardPassword,
                        LastError}, this.AQCardPayDirectOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQCardPayDirect. Its Results array is {bool, LastError}.
        /// </summary>
        private void OnAQCardPayDirectOperationCompleted(object arg) {
            // No handler means the result is lost.
            if ((this.AQCardPayDirectCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQCardPayDirectCompleted(this, new AQCardPayDirectCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQPayDirect", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQPayDirect(string Account, string Password, int Count, decimal UnitMoney, int UnitQty, string SignText, ref string LastError) {
            // Count and UnitQty are boxed as int and UnitMoney as decimal. No arithmetic is done
            // on them here; they go to the service as separate elements.
            object[] results = this.Invoke("AQPayDirect", new object[] {
                        Account,
                        Password,
                        Count,
                        UnitMoney,
                        UnitQty,
                        SignText,
                        LastError});
            // Only LastError is ref, so it is results[1] despite being the seventh argument.
            LastError = ((string)(results[1]));
            // Returns the boolean from index 0.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQPayDirectAsync(string Account, string Password, int Count, decimal UnitMoney, int UnitQty, string SignText, string LastError) {
            // Forwards with a null user state to the eight-argument overload.
            this.AQPayDirectAsync(Account, Password, Count, UnitMoney, UnitQty, SignText, LastError, null);
        }
        
        /// <remarks/>
        public void AQPayDirectAsync(string Account, string Password, int Count, decimal UnitMoney, int UnitQty, string SignText, string LastError, object userState) {
            // Builds the AQPayDirect callback once per instance.
            if ((this.AQPayDirectOperationCompleted == null)) {
                this.AQPayDirectOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQPayDirectOperationCompleted);
            }
            // The numeric arguments keep their int and decimal types in the array, as in the
            // blocking call.
            this.InvokeAsync("AQPayDirect", new object[] {
                        Account,
                        Password,
                        Count,
                        UnitMoney,
                        UnitQty,
                        SignText,
                        LastError}, this.AQPayDirectOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQPayDirect. Its Results array is {bool, LastError}.
        /// </summary>
        private void OnAQPayDirectOperationCompleted(object arg) {
            // Outcome discarded without a subscriber.
            if ((this.AQPayDirectCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQPayDirectCompleted(this, new AQPayDirectCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQAccFeeInfo", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQAccFeeInfo(string Account, string Password, ref string FeeInfo, ref string LastError) {
            // FeeInfo is ref, so the caller's value is sent and then replaced from the reply.
            object[] results = this.Invoke("AQAccFeeInfo", new object[] {
                        Account,
                        Password,
                        FeeInfo,
                        LastError});
            // Two ref arguments give {bool, FeeInfo, LastError}, so FeeInfo is index 1.
            FeeInfo = ((string)(results[1]));
            // LastError is index 2, after FeeInfo.
            LastError = ((string)(results[2]));
            // Returns the boolean at index 0.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQAccFeeInfoAsync(string Account, string Password, string FeeInfo, string LastError) {
            // Forwards with a null user state.
            this.AQAccFeeInfoAsync(Account, Password, FeeInfo, LastError, null);
        }
        
        /// <remarks/>
        public void AQAccFeeInfoAsync(string Account, string Password, string FeeInfo, string LastError, object userState) {
            // Caches the AQAccFeeInfo callback on first async use.
            if ((this.AQAccFeeInfoOperationCompleted == null)) {
                this.AQAccFeeInfoOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAQAccFeeInfoOperationCompleted);
            }
            // Starts AQAccFeeInfo asynchronously with the same four values.
            this.InvokeAsync("AQAccFeeInfo", new object[] {
                        Account,
                        Password,
                        FeeInfo,
                        LastError}, this.AQAccFeeInfoOperationCompleted, userState);
        }
        
        /// <summary>
        /// Completion handler for AQAccFeeInfo. Its Results array is {bool, FeeInfo, LastError}.
        /// </summary>
        private void OnAQAccFeeInfoOperationCompleted(object arg) {
            // Does nothing when no handler is attached.
            if ((this.AQAccFeeInfoCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AQAccFeeInfoCompleted(this, new AQAccFeeInfoCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sms.vendor.example/AQAccPayHistory", RequestNamespace="http://sms.vendor.example/", ResponseNamespace="http://sms.vendor.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool AQAccPayHistory(string Account, string Password, string BeginDate, string EndDate, ref string Hist, ref string LastError) {
            // BeginDate and EndDate are plain strings, sent without parsing, so their format is
            // whatever the caller supplies. Hist is ref and is replaced from the reply.
            object[] results = this.Invoke("AQAccPayHistory", new object[] {
                        Account,
                        Password,
                        BeginDate,
                        EndDate,
                        Hist,
                        LastError});
            // The ref arguments are Hist and then LastError, so the reply is {bool, Hist,
            // LastError} and Hist is at index 1.
            Hist = ((string)(results[1]));
            // LastError is at index 2.
            LastError = ((string)(results[2]));
            // Returns the boolean at index 0 after both ref values are copied.
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void AQAccPayHistoryAsync(string Account, string Password, string BeginDate, string EndDate, string Hist, string LastError) {
            // Forwards to the overload that takes a state object, passing null as the user state.
            this.AQAccPayHistoryAsync(Account, Password, BeginDate, EndDate, Hist, LastError, null);
        }
    }
}
#pragma warning restore 1591
