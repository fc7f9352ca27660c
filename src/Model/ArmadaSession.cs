using Newtonsoft.Json.Linq;

namespace Quatezo.Common.Model
{
    /// <summary>
    /// The signed-in user's session, as /api/session gives it.
    /// </summary>
    public class ArmadaSession
    {
        public ArmadaSession(JObject session)
        {
            var role = session["role"] as JObject;
            this.Role = role == null ? null : new ArmadaRole(role);
        }

        /// <summary>
        /// Null when the session has no role.
        /// </summary>
        public ArmadaRole Role { get; private set; }
    }
}
