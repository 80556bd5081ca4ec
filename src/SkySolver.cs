using System;

// 3x3 matrix helpers for SkyAlign.
public static class SkySolver {
	public static double[,] Identity() {
		return new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
	}

	public static double Det(double[,] m) {
		return m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
			- m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
			+ m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
	}

	// Nearest orthogonal matrix by Newton iteration Q = (Q + Q^-T) / 2; the sign of the determinant is kept.
	public static double[,] Polar(double[,] m) {
		if (m == null) return Identity();
		double[,] q = (double[,])m.Clone();
		for (int iteration = 0; iteration < 100; iteration++) {
			double det = Det(q);
			if (Math.Abs(det) < 1e-300 || double.IsNaN(det)) return Identity();
			// Q^-T = cofactor(Q) / det
			double[,] next = new double[3, 3];
			double change = 0;
			for (int i = 0; i < 3; i++)
				for (int j = 0; j < 3; j++) {
					int i1 = (i + 1) % 3, i2 = (i + 2) % 3, j1 = (j + 1) % 3, j2 = (j + 2) % 3;
					double cofactor = q[i1, j1] * q[i2, j2] - q[i1, j2] * q[i2, j1];
					next[i, j] = 0.5 * (q[i, j] + cofactor / det);
					change = Math.Max(change, Math.Abs(next[i, j] - q[i, j]));
				}
			q = next;
			if (change < 1e-14) break;
		}
		return q;
	}

	// m transposed times v.
	public static double[] MulT(double[,] m, double[] v) {
		return new[] {
			m[0, 0] * v[0] + m[1, 0] * v[1] + m[2, 0] * v[2],
			m[0, 1] * v[0] + m[1, 1] * v[1] + m[2, 1] * v[2],
			m[0, 2] * v[0] + m[1, 2] * v[1] + m[2, 2] * v[2] };
	}
}
