/*
 * Gives BouncyCastle a fixed password for encrypted PEM, as a new character array each call.
 */
using Org.BouncyCastle.OpenSsl;

namespace Resto.Front.Api.MivaNia
{
    public class PasswordFinder : IPasswordFinder
    {
        private string password;
        public PasswordFinder(string password)
        {
            this.password = password;
        }
        public char[] GetPassword() => password.ToCharArray();
    }

}
