namespace Assets
{
    /// <summary>
    /// Each Next() gives CurrentValue × mul + add, then add grows by addStep. With add and addStep
    /// at 0 the values are start × mul^i.
    /// </summary>
    public class HugeSequence
    {
        private HugeNumber _mul;
        private HugeNumber _add;
        private HugeNumber _addStep;
        public HugeNumber CurrentValue;

        public HugeSequence(HugeNumber start, HugeNumber mul, HugeNumber add, HugeNumber addStep)
        {
            CurrentValue = start;
            _mul = mul;
            _add = add;
            _addStep = addStep;
        }

        public HugeNumber Next()
        {
            CurrentValue = CurrentValue * _mul + _add;
            _add += _addStep;
            return CurrentValue;
        }
    }
}
