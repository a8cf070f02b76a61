/*
 * Declares the field rules for the trial sign-up form: each of the ten listed keys, from company
 * details to the admin credentials and verification code, must be non-empty. Only presence is
 * checked; for example the password and its confirmation are not compared here.
 */
using Carpa.Web.Validation;
using Carpa.Web.Validation.Validators;

namespace Narnia.Home
{
    public class TryValidationRule:ValidationRule
    {
        public TryValidationRule()
        {
            AddChild("name", new NotEmptyAttribute());
            AddChild("address", new NotEmptyAttribute());
            AddChild("phone", new NotEmptyAttribute());
            AddChild("email", new NotEmptyAttribute());
            AddChild("contactor", new NotEmptyAttribute());
            AddChild("trade", new NotEmptyAttribute());
            AddChild("adminname", new NotEmptyAttribute());
            AddChild("adminpassword", new NotEmptyAttribute());
            AddChild("adminpasswordconfirm", new NotEmptyAttribute());
            AddChild("verifycode", new NotEmptyAttribute());
        }
    }
}
