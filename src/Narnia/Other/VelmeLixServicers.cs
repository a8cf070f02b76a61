/*
 * SOAP client built on SoapHttpClientProtocol; its endpoint is read from the application settings
 * in the constructor. Each method sends its arguments in declared order as a wrapped, literal
 * document message with the matching SOAP action, and the framework maps the response.
 * CreateNewCustoemr returns the first result as a string, and UpdateCustomer ignores any result.
 */
namespace Narnia.VelmeLix
{
    using System.Web.Services;
    using System.Web.Services.Protocols;

    /// <summary>
    /// SOAP client of the cloud service the login user is registered with: creates a customer and
    /// answers its id, or updates a customer's name.
    /// </summary>
    [WebServiceBinding(Name = "VelmeLixServicersSoap", Namespace = "http://velmelix.example/")]
    public class VelmeLixServicers : SoapHttpClientProtocol
    {
        public VelmeLixServicers()
        {
            // Url can still be changed after construction, before a call is made.
            this.Url = global::Narnia.Properties.Settings.Default.Narnia_VelmeLix_VelmeLixServicers;
        }

        [SoapDocumentMethod("http://velmelix.example/CreateNewCustoemr", RequestNamespace = "http://velmelix.example/", ResponseNamespace = "http://velmelix.example/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string CreateNewCustoemr(string userName, string corpName, string productName, string sign)
        {
            // The array order must match the service's parameter order; results[0] holds the
            // return value and is cast to string.
            object[] results = this.Invoke("CreateNewCustoemr", new object[] { userName, corpName, productName, sign });
            return (string)results[0];
        }

        [SoapDocumentMethod("http://velmelix.example/UpdateCustomer", RequestNamespace = "http://velmelix.example/", ResponseNamespace = "http://velmelix.example/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void UpdateCustomer(string userName, string customerId, string sign)
        {
            this.Invoke("UpdateCustomer", new object[] { userName, customerId, sign });
        }
    }
}
