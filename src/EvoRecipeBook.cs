/*
 * Holds a serializable recipe entry that carries only a name, which is also its display text.
 */
using UnityEngine;

public partial class EvoRecipeBook : MonoBehaviour
{

    [System.Serializable]
    public partial class NamedRecipe
    {
        public string name;

        public NamedRecipe()
        {
        }

        public override string ToString()
        {
            return name;
        }
    }
}
