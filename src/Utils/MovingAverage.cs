/*
 * Averages the last n float samples, using a list that fills first and is then overwritten as a
 * ring.
 */
using System.Collections.Generic;
using System.Linq;

namespace Utils
{
    internal class MovingAverage
    {
        private readonly int _n;
        private int _i;
        private readonly List<float> _values;

        public MovingAverage(int n)
        {
            _n = n;
            _values = new List<float>(_n);
        }

        public float Update(in float value)
        {
            // Once full, _i marks the oldest sample to replace; until then, the mean covers only
            // the samples collected so far.
            if (_values.Count == _n)
            {
                _values[_i] = value;
                _i = (_i + 1) % _n;
                return _values.Sum() / _n;
            }
            else
            {
                _values.Add(value);
                return _values.Sum() / _values.Count;
            }
        }
    }
}
