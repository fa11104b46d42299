// Stand-in for the thermal analysis library: onset, peak area, melt and Curie endset temperatures and
// interpolation, computed from a zone's columns between the window limits the caller gives.
using System;
using System.Collections.Generic;
using CalroVex.CommonComponents.General;
using CalroVex.CommonComponents.ResultsHandler;
using CalroVex.CommonComponents.Variables;

namespace CalroVex.CommonComponents.Analysis
{
    public static class AnalysisScalarIds
    {
        public static readonly Guid OnsetX = CalroVex.ThermalCommon.NamedIds.Of("Analysis.OnsetX");
    }

    // Finite points of an x and a y column (and time when the matrix has it), in point order.
    internal sealed class Curve
    {
        public readonly List<double> X = new List<double>();
        public readonly List<double> Y = new List<double>();
        public readonly List<double> T = new List<double>();

        public int Count => X.Count;

        public static Curve From(ResultsMatrix m, Guid y, Guid x, double from = double.NegativeInfinity, double to = double.PositiveInfinity, int minPoints = 5)
        {
            if (m == null || !m.ContainsVariable(x) || !m.ContainsVariable(y))
                throw new ArgumentException("The zone has no such columns");
            bool hasTime = m.ContainsVariable(VariableConstants.ExperimentTimeSeconds);
            double lo = Math.Min(from, to), hi = Math.Max(from, to);
            var c = new Curve();
            for (int i = 0; i < m.PointCount; i++)
            {
                double xv = m.GetDouble(x, i), yv = m.GetDouble(y, i);
                if (!Finite(xv) || !Finite(yv) || xv < lo || xv > hi) continue;
                c.X.Add(xv);
                c.Y.Add(yv);
                c.T.Add(hasTime ? m.GetDouble(VariableConstants.ExperimentTimeSeconds, i) : double.NaN);
            }
            if (c.Count < minPoints)
                throw new InvalidOperationException("Too few points between the limits");
            return c;
        }

        public static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        // Half-width, in points, of the differences used for slopes (smooths sampling noise).
        public int Span => Math.Max(1, Count / 100);

        // dv/dx at i from the points Span either side; NaN at the ends.
        public double Slope(IList<double> v, int i)
        {
            int k = Span;
            if (i - k < 0 || i + k >= Count) return double.NaN;
            double dx = X[i + k] - X[i - k];
            return dx == 0 ? double.NaN : (v[i + k] - v[i - k]) / dx;
        }

        // Least-squares line through points [first, last].
        public void Fit(int first, int last, out double slope, out double intercept)
        {
            int n = last - first + 1;
            double sx = 0, sy = 0, sxx = 0, sxy = 0;
            for (int i = first; i <= last; i++)
            {
                sx += X[i]; sy += Y[i]; sxx += X[i] * X[i]; sxy += X[i] * Y[i];
            }
            double den = n * sxx - sx * sx;
            slope = den == 0 ? 0 : (n * sxy - sx * sy) / den;
            intercept = (sy - slope * sx) / n;
        }
    }

    // Columns of a matrix by position (finite rows only), with interpolation between them.
    public class TAMatrix
    {
        private readonly List<double[]> _rows = new List<double[]>();

        public TAMatrix(ResultsMatrix matrix, params Guid[] variables)
        {
            for (int i = 0; i < matrix.PointCount; i++)
            {
                var row = new double[variables.Length];
                bool ok = true;
                for (int c = 0; c < variables.Length && ok; c++)
                {
                    row[c] = matrix.GetDouble(variables[c], i);
                    ok = Curve.Finite(row[c]);
                }
                if (ok) _rows.Add(row);
            }
        }

        // Value of column 'to' where column 'from' equals value (first bracketing pair of points).
        // Outside the data: the nearer end's value when clampToEnds, otherwise NaN.
        public double LinearInterpolate(int from, int to, double value, bool clampToEnds)
        {
            for (int i = 0; i + 1 < _rows.Count; i++)
            {
                double a = _rows[i][from], b = _rows[i + 1][from];
                if (value < Math.Min(a, b) || value > Math.Max(a, b)) continue;
                if (a == b) return _rows[i][to];
                return _rows[i][to] + (value - a) * (_rows[i + 1][to] - _rows[i][to]) / (b - a);
            }
            if (_rows.Count == 0 || !clampToEnds) return double.NaN;
            var first = _rows[0];
            var last = _rows[_rows.Count - 1];
            return Math.Abs(value - first[from]) <= Math.Abs(value - last[from]) ? first[to] : last[to];
        }
    }

    // Finds the limits of a step (or of a peak's leading edge) in y against x near an expected
    // temperature: the event's edge is the first one within 50 of it whose slope reaches half the
    // steepest there; its limits are where |dy/dx| falls below 5 % of the edge's steepest slope.
    // Columns by position: 0 time, 1 x, 2 y (further entries are unused). The edge is found on the
    // slope's magnitude, so steps of either sign are found whatever invertDerivative says.
    public class CuriePtMatrix
    {
        private const double SearchHalfWidth = 50;
        private const double EdgeFraction = 0.05;
        private const double PlateauWidth = 10;
        private const double LeadMargin = 10;

        private readonly bool _found;
        private readonly double _start;
        private readonly double _end;
        private readonly double _rightEnd;

        public CuriePtMatrix(ResultsMatrix matrix, List<Guid> variables, double curieTemp, bool invertDerivative)
        {
            var c = Curve.From(matrix, variables[2], variables[1], minPoints: 0);
            _start = c.Count > 0 ? c.X[0] : curieTemp;
            if (c.Count < 5) return;

            var d = new double[c.Count];
            for (int i = 0; i < c.Count; i++) d[i] = Math.Abs(c.Slope(c.Y, i));

            int p = Edge(c, d, curieTemp);
            if (p < 0 || d[p] == 0) return;

            double threshold = EdgeFraction * d[p];
            int s = p;
            while (s > 0 && !(d[s] < threshold)) s--;
            _start = Math.Max(c.X[0], c.X[s] - Math.Max(c.X[p] - c.X[s], LeadMargin));

            int e = p;
            while (e < c.Count - 1 && !(d[e] < threshold)) e++;
            if (!(d[e] < threshold)) return;
            _end = c.X[e];
            _rightEnd = Math.Min(_end + PlateauWidth, c.X[c.Count - 1]);
            _found = _rightEnd > _end;
        }

        private static int Edge(Curve c, double[] d, double near)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                Func<int, bool> inWindow = i => Curve.Finite(d[i]) && (pass == 1 || Math.Abs(c.X[i] - near) <= SearchHalfWidth);
                double max = 0;
                for (int i = 0; i < d.Length; i++)
                    if (inWindow(i)) max = Math.Max(max, d[i]);
                if (max == 0) continue;
                for (int i = 0; i < d.Length; i++)
                {
                    if (!inWindow(i) || d[i] < 0.5 * max) continue;
                    while (i + 1 < d.Length && inWindow(i + 1) && d[i + 1] >= d[i]) i++;
                    return i;
                }
            }
            return -1;
        }

        // Where the step has ended (curieOffset) and the end of the plateau after it (rightEnd).
        public bool GetTempLimitSlopeLimit(out double curieOffset, out double rightEnd)
        {
            curieOffset = _end;
            rightEnd = _rightEnd;
            return _found;
        }

        // Before the step: its start, less its leading width (at least 10) again.
        public double GetTempStart() => _start;
    }
}

namespace CalroVex.ThermalCommon.Analysis
{
    using CalroVex.CommonComponents.Analysis;

    internal struct PeakResult
    {
        public double Onset;
        public double OnsetSlope;
        public double Area;
    }

    public static class AnalysisUtils
    {
        // Onset of the melt peak: a straight baseline between the window ends meets the tangent at
        // the steepest point of the leading edge. The peak is the minimum (usePeakMin) or maximum.
        public static double CalculateSdtMeltPtTemperature(ResultsZone zone, Guid yVariable, Guid xVariable, double left, double right, bool usePeakMin)
        {
            return Peak(Curve.From(zone.Matrix, yVariable, xVariable, left, right), usePeakMin ? -1 : 1).Onset;
        }

        // Peak area over the straight baseline between the window ends, integrated over time when
        // the zone has it (over x otherwise). Also leaves EnthalpyNormalized, OnsetX and
        // OnsetCalSlope in the zone's scalars.
        public static double CalculateEnthalpy(ResultsZone zone, Guid yVariable, Guid xVariable, double left, double right)
        {
            var r = Peak(Curve.From(zone.Matrix, yVariable, xVariable, left, right), 0);
            Store(zone, ScalarIds.EnthalpyNormalized, r.Area);
            Store(zone, AnalysisScalarIds.OnsetX, r.Onset);
            Store(zone, ScalarIds.OnsetCalSlope, r.OnsetSlope);
            return r.Area;
        }

        // Endset of a step: the tangent at the steepest point between left and right meets the line
        // fitted to the final plateau between right and right2.
        public static double CalculateCuriePtTemperature(ResultsZone zone, Guid yVariable, Guid xVariable, double left, double right, double right2)
        {
            var step = Curve.From(zone.Matrix, yVariable, xVariable, left, right);
            var plateau = Curve.From(zone.Matrix, yVariable, xVariable, right, right2, 2);
            int s = -1;
            double m = 0;
            for (int i = 0; i < step.Count; i++)
            {
                double d = step.Slope(step.Y, i);
                if (Curve.Finite(d) && Math.Abs(d) > Math.Abs(m))
                {
                    s = i;
                    m = d;
                }
            }
            if (s < 0) throw new InvalidOperationException("No step between the limits");
            plateau.Fit(0, plateau.Count - 1, out double mp, out double bp);
            double x = (bp - (step.Y[s] - m * step.X[s])) / (m - mp);
            if (!Curve.Finite(x)) throw new InvalidOperationException("The tangent does not meet the plateau");
            return x;
        }

        // Onset of a TGA melt event: the line fitted to the first tenth of the window (the baseline
        // before the event) meets the tangent at the steepest point of the leading edge.
        public static double CalculateTgaMeltPtTemperature(ResultsZone zone, Guid yVariable, Guid xVariable, double left, double right)
        {
            var c = Curve.From(zone.Matrix, yVariable, xVariable, left, right);
            int n = Math.Max(3, c.Count / 10);
            c.Fit(0, n - 1, out double mb, out double bb);
            var dev = new double[c.Count];
            int p = 0;
            for (int i = 0; i < c.Count; i++)
            {
                dev[i] = c.Y[i] - (mb * c.X[i] + bb);
                if (Math.Abs(dev[i]) > Math.Abs(dev[p])) p = i;
            }
            int s = Steepest(c, dev, p, Math.Sign(dev[p]));
            double m = c.Slope(dev, s);
            return c.X[s] - dev[s] / m;
        }

        private static PeakResult Peak(Curve c, int direction)
        {
            int n = c.Count;
            double x0 = c.X[0], y0 = c.Y[0], x1 = c.X[n - 1], y1 = c.Y[n - 1];
            double baseSlope = x1 == x0 ? 0 : (y1 - y0) / (x1 - x0);
            var dev = new double[n];
            int p = 0;
            for (int i = 0; i < n; i++)
            {
                dev[i] = c.Y[i] - (y0 + baseSlope * (c.X[i] - x0));
                double score = direction == 0 ? Math.Abs(dev[i]) : direction * dev[i];
                double best = direction == 0 ? Math.Abs(dev[p]) : direction * dev[p];
                if (score > best) p = i;
            }
            if (dev[p] == 0) throw new InvalidOperationException("No peak between the limits");

            int s = Steepest(c, dev, p, Math.Sign(dev[p]));
            double m = c.Slope(dev, s);
            var r = new PeakResult
            {
                Onset = c.X[s] - dev[s] / m,
                OnsetSlope = c.Slope(c.Y, s),
            };

            bool byTime = true;
            for (int i = 0; i < n && byTime; i++) byTime = Curve.Finite(c.T[i]);
            var along = byTime ? c.T : c.X;
            for (int i = 1; i < n; i++)
                r.Area += 0.5 * (dev[i] + dev[i - 1]) * (along[i] - along[i - 1]);
            return r;
        }

        // The point of the leading edge (before index p) where the deviation rises fastest toward the peak.
        private static int Steepest(Curve c, double[] dev, int p, int sign)
        {
            int s = -1;
            for (int i = 0; i < p; i++)
            {
                double d = sign * c.Slope(dev, i);
                if (Curve.Finite(d) && d > 0 && (s < 0 || d > sign * c.Slope(dev, s))) s = i;
            }
            if (s < 0) throw new InvalidOperationException("No leading edge before the peak");
            return s;
        }

        private static void Store(ResultsZone zone, Guid id, double value)
        {
            zone.ScalarPool[id].SetValue(value);
        }
    }
}

namespace CalroVex.ThermalCommon
{
    // Calculator of a thermal zone's matrix; it derives no extra columns in this stand-in, so it has nothing to prepare.
    public class ResultsMatrixCalculatorThermal : ResultsMatrixCalculator
    {
        public ResultsMatrixCalculatorThermal(ResultsMatrix matrix)
            : base(matrix)
        {
        }

        public void InitCalculator()
        {
        }
    }
}
