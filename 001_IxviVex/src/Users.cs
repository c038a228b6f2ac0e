using System;
using System.Collections.Generic;
using System.Linq;

namespace IxviVex
{
    public class Users
    {
        ActLibrary ac;
        Act.Framework.ActFramework actfwk;

        public Users(ActLibrary actLibrary)
        {
            ac = actLibrary;
            actfwk = ac.actfwk;
        }

        public Act.Framework.Contacts.Contact GetMyRecord(Act.Framework.Users.User user = null)
        {
            if (user == null) return GetMyRecord(actfwk.CurrentUser);
            return user.Contact;
        }

        /// <summary>
        /// Obtiene un Actuser mediante su Guid.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public Act.Framework.Users.User getUser(Guid userId)
        {
            return actfwk.Users.GetUser(userId);
        }

        /// <summary>
        /// OBtiene el objeto ActUser de $user por medio de la comparacion de nombre y
        /// apellidos de sus contactos.
        /// </summary>
        /// <param name="loginName"></param>
        /// <returns></returns>
        public Act.Framework.Users.User getUser(string loginName, string displayName = null, bool checkBothNames = false)
        {
            // With no login name, only the display name is tried, whatever checkBothNames says.
            if (String.IsNullOrWhiteSpace(loginName))
            {
                if (String.IsNullOrWhiteSpace(displayName))
                {
                    return null;
                }
                return getUserFromDisplayName(displayName);
            }

            var user = actfwk.Users.GetUser(loginName);
            if (user != null)
            {
                return user;
            }
            // The login lookup failed, so the display name is tried only when the caller asked for
            // both.
            if (checkBothNames)
            {
                return getUserFromDisplayName(displayName);
            }
            return null;
        }

        private Act.Framework.Users.User getUserFromDisplayName(string displayName)
        {
            if (String.IsNullOrWhiteSpace(displayName))
            {
                return null;
            }

            // Unlike the team lookup, this match ignores case. Users with no display name are
            // skipped, and the first match in list order wins.
            return actfwk.Users.Users.FirstOrDefault(x => x.DisplayName != null && x.DisplayName.Equals(displayName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Obtiene un arreglo de los usuarios que están en alguno de los roles del arreglo de roles $roles.
        /// </summary>
        /// <param name="roles"></param>
        /// <returns></returns>
        public Act.Framework.Users.User[] GetUsers(Act.Framework.Roles.Role[] roles)
        {
            // Only active users are considered. An empty roles array gives an empty result, and a
            // null one throws from ToList.
            List<Act.Framework.Roles.Role> rolesList = roles.ToList();
            return actfwk.Users.ActiveUsers.Where(x => rolesList.Contains(x.Role)).ToArray();
        }

        public bool isAdimistrator(Act.Framework.Users.User user = null)
        {
            // Null means the current user, as in GetMyRecord.
            user = user ?? actfwk.CurrentUser;
            return user.Role == actfwk.Roles.Role_Administrator;
        }

        public bool isAdimistratorOrManager(Act.Framework.Users.User user = null)
        {
            user = user ?? actfwk.CurrentUser;
            // Any other role gives false, including a user with no role.
            return user.Role == actfwk.Roles.Role_Administrator || user.Role == actfwk.Roles.Role_Manager;
        }
    }
}
