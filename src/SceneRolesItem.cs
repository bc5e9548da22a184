/*
 * Pairs one scene name with the list of role names in it.
 */
using System.Collections.Generic;

namespace Theatre
{
    class SceneRolesItem
    {
        public string SceneName;
        public List<string> Roles;
    }
}
