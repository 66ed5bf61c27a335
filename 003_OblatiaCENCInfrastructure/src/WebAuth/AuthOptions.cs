/*
 * Holds process-wide, settable token settings: issuer and audience names, the signing key text and
 * a lifetime in minutes. The key text is ASCII-encoded into the symmetric key WebAuthService signs
 * tokens with.
 */
using Microsoft.IdentityModel.Tokens;
using System.Text;

namespace Oblatia.CENC.Infrastructure.WebAuth
{
    public static class AuthOptions
    {
        public static string ISSUER { get; set; } = "CENCServer";
        public static string AUDIENCE { get; set; } = "CENCClient";
        public static string Key { get; set; } = "REPLACE_WITH_SIGNING_KEY";
        public static int LifeTime { get; set; } = 60;
        /// <summary>
        /// Возвр. иметричный ключ безопасности
        /// </summary>
        /// <returns></returns>
        public static SymmetricSecurityKey GetSymmetricSecurityKey() => new(Encoding.ASCII.GetBytes(Key));
    }
}
