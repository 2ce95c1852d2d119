public partial class EffectScore
{
    public partial struct TargetInfo
    {
        //----------------------------------------------------------------------
        public TargetInfo(Combatant target, float weight)
        {
            // Every field is assigned here, as C# requires for a struct constructor.
            Target = target;
            Weight = weight;
        }
    }
}
