using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Data.Orm;
using Carpa.Utility;
using Carpa.Utils;
using Carpa.Security;
using System.Xml.Serialization;
using Narnia.EShop;

namespace Narnia.EShop
{
}
