/*
 * Login form model: NotEmpty requires the corp name, name and verification code, while password is
 * optional.
 */
using Carpa.Web.Script;
using Carpa.Web.Validation.Validators;

namespace Narnia
{
    public class User
    {
        [NotEmpty]
        public string corpname;
        [NotEmpty]
        public string name;
        public string password;
        [NotEmpty]
        public string verificationCode;
    }
}
