namespace Assets
{
    /// <summary>
    /// The value at n is a·n² + b·n + c.
    /// </summary>
    public class HugeSequencePolynomial
    {
        private HugeNumber _a;
        private HugeNumber _b;
        private HugeNumber _c;

        public HugeSequencePolynomial(HugeNumber a, HugeNumber b, HugeNumber c)
        {
            _a = a;
            _b = b;
            _c = c;
        }

        public HugeNumber GetValue(int n)
        {
            var x = (HugeNumber)n;
            return _a * x * x + _b * x + _c;
        }
    }
}
