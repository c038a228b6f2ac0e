namespace IxviVex
{

    /// <summary>
    /// Wraps team queries against the framework held by the given ActLibrary.
    /// </summary>
    public class Teams
    {
        ActLibrary ac;
        Act.Framework.ActFramework actfwk;

        public Teams(ActLibrary actLibrary)
        {
            ac = actLibrary;
            // Keeps the ActLibrary's framework so later calls need not go through it again.
            actfwk = ac.actfwk;
        }

        /// <summary>
        /// Obtiene un EQUIPO a través de su nombre. En caso de encontrar 
        /// dos equipos con el mismo nombre el retornado es indeterminado.
        /// </summary>
        /// <param name="teamName"></param>
        /// <returns></returns>
        public Act.Framework.Teams.Team getTeam(string teamName)
        {
            Act.Framework.Teams.Team[] teams = actfwk.Teams.Teams;
            int i;
            for (i = 0; i < teams.Length; i++)
            {
                Act.Framework.Teams.Team team = teams[i];
                // String == is ordinal and case-sensitive, so "Sales" does not match "sales". The
                // first match in array order wins.
                if (team.Name == teamName)
                {
                    return team;
                }
            }
            return null;
        }

        /// <summary>
        /// Devuelve la lista de equipos de los q es miembro $user
        /// si este parámetro es nulo devuelve los equipos del usuario actual.
        /// </summary>
        /// <param name="user"></param>
        /// <returns>Todos los equipos a los q pertenece el usuario</returns>
        public Act.Framework.Teams.Team[] GetMyTeams(Act.Framework.Users.User user = null)
        {
            // A null argument falls back to the signed-in user, so callers may omit it.
            if (user == null) user = ac.actfwk.CurrentUser;
            return actfwk.Teams.GetUsersTeams(user);
        }

        /// <summary>
        /// Dice si el usuario $_User pertenece al equipo $_TeamName 
        /// si alguno de los dos no existe devuelve falso.
        /// </summary>
        /// <param name="_User"></param>
        /// <param name="_TeamName"></param>
        /// <returns></returns>
        public bool isUserInTeam(Act.Framework.Users.User _User, string _TeamName)
        {
            // An unknown name makes getTeam return null, and the overload below turns that into
            // false.
            Act.Framework.Teams.Team team = getTeam(_TeamName);
            return isUserInTeam(_User, team);
        }

        /// <summary>
        /// Dice si un usario pertenece a $_Team, si no existe $_Team
        /// entonces la respuesta es siempre falso. 
        /// </summary>
        /// <param name="user"></param>
        /// <param name="_Team"></param>
        /// <returns></returns>
        public bool isUserInTeam(Act.Framework.Users.User user, Act.Framework.Teams.Team team)
        {
            // Without this check, a missing team would throw instead of answering "not a member".
            if (team == null)
            {
                return false;
            }
            return team.ContainsUser(user);
        }

    }
}
