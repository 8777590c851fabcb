/*
 * Arbitrary-precision signed integers stored as a sign flag plus little-endian 32-bit words, where
 * Used counts the live words. Signed operators pick between in-place magnitude helpers (Add, Sub,
 * RSub, Shl, Shr), and most helpers end with Norm to trim leading zero words. Modular
 * exponentiation goes through Montgomery, which precomputes constants for one odd modulus and
 * replaces each division by truncated products and a shift. ModExp keeps the last Montgomery
 * context in a static field and reuses it while the modulus compares equal.
 */
using System;

sealed class vlong {
    public static bool operator > (vlong a, vlong b) { return Compare(a,b) > 0; }
    public static bool operator < (vlong a, vlong b) { return Compare(a,b) < 0; }
    public static bool operator >= (vlong a, vlong b) { return Compare(a,b) >= 0; }
    public static bool operator <= (vlong a, vlong b) { return Compare(a,b) <= 0; }
    public static bool operator == (vlong a, vlong b) { return Compare(a,b) == 0; }
    public static bool operator != (vlong a, vlong b) { return Compare(a,b) != 0; }

    /// <summary>
    /// Same signs add magnitudes and keep a's sign; otherwise the smaller magnitude is taken from
    /// the larger, which keeps its sign: -3 + 5 copies 5 and subtracts 3, giving 2.
    /// </summary>
    public static vlong operator + (vlong a, vlong b) {
	vlong c;
	if (a.Negative == b.Negative) {
	    c = a.Copy();
	    c.Add(b);
	} else if (CompareAbs(a,b) > 0) {
	    c = a.Copy();
	    c.Sub(b);
	} else {
	    c = b.Copy();
	    c.Sub(a);
	}
	return c;
    }

    /// <summary>
    /// For 3 - 5 the last branch copies 5, flips it to -5 and subtracts magnitude 3, giving -2.
    /// </summary>
    public static vlong operator - (vlong a, vlong b) {
	vlong c;
	if (a.Negative != b.Negative) {
	    c = a.Copy();
	    c.Add(b);
	} else if (CompareAbs(a,b) > 0) {
	    c = a.Copy();
	    c.Sub(b);
	} else {
	    c = b.Copy(); c.Negative = !(c.Negative);
	    c.Sub(a);
	}
	return c;
    }

    public static vlong operator * (vlong a, vlong b) {
	vlong c = new vlong();
	c.Multiply(a,b);
	return c;
    }

    /// <summary>
    /// Divide works on magnitudes, so the remainder left in the copy of a keeps a's sign.
    /// </summary>
    public static vlong operator % (vlong a, vlong b) {
	vlong q = new vlong();
	vlong r = a.Copy();
	r.Divide(b,q);
	return r;
    }

    public static vlong operator / (vlong a, vlong b) {
	vlong q = new vlong();
	vlong r = a.Copy();
	r.Divide(b,q);
	return q;
    }

    public static implicit operator vlong (int v) {
	vlong r = new vlong();
	r.Reserve(1);
	if (v < 0) {
	    r.Negative = true;
	    v = -v;
	}
	r.Value[0] = (uint)v;
	r.Used = 1;
	return r.Norm();
    }

    /// <summary>
    /// Bytes are big-endian: for {1,2,3,4,5} the last four fill word 0 as 0x02030405 and the
    /// leading 1 becomes word 1.
    /// </summary>
    public static explicit operator vlong (byte[] b) {
	int m = b.Length;
	vlong r = new vlong();
	r.Reserve((m*8+BPU-1)/BPU);
	int vp = 0;
	uint v = 0;
	int vs = 0;
	for (int i = m-1; i >= 0; i--) {
	    v |= (uint)b[i] << vs;
	    vs += 8;
	    if (vs == BPU) {
		r.Value[vp++] = v;
		v = 0;
		vs = 0;
	    }
	}
	if (vs > 0) r.Value[vp++] = v;
	return r.Norm();
    }

    /// <summary>
    /// Only the lowest word is read, so higher words are dropped.
    /// </summary>
    public static implicit operator int (vlong X) {
	if (X.Used == 0) return 0;
	int v = (int)(X.Value[0]);
	return X.Negative ? -v : v;
    }

    /// <summary>
    /// The output length comes from the top word's leading zero bytes: a top word of 0x01 with Used
    /// = 2 gives 5 bytes. The sign is not written.
    /// </summary>
    public static explicit operator byte[] (vlong X) {
	int m = X.Used * 4;
	uint hm = X.Value[X.Used-1];
	while ((hm >> 24) == 0) {
	    m--;
	    hm <<= 8;
	}
	byte[] res = new byte[m];
	int i = m;
	for (int p = 0; p < X.Used; p++) {
	    uint x = X.Value[p];
	    for (int j=0; j < 4; j++) {
		if (i == 0) break;
		res[--i] = (byte)x;
		x >>= 8;
	    }
	}
	return res;
    }

    public void Multiply (vlong a, vlong b) {
	Clear();
	Negative = a.Negative != b.Negative;
	// One spare word beyond the product size lets every Acc call land inside Used, since Acc
	// throws when asked to extend.
	Reserve(a.Used + b.Used + 1);
	for (int i = 0; i < a.Used; i++) {
	    uint u = a.Value[i];
	    for (int j = 0, J = b.Used; j < J; j++) {
		ulong c = (ulong)u * b.Value[j];
		uint lo = (uint)c, hi=(uint)(c>>BPU);
		Acc(i+j,lo,false);
		if (hi != 0) Acc(i+j+1,hi,false);
	    }
	}
	Norm();
    }

    /// <summary>
    /// Shift-and-subtract long division on magnitudes; the remainder stays in this. For 13 / 3,
    /// shift = 4-2-1 = 1 and b becomes 6; two subtractions add 2 each, then b returns to 3 and
    /// nothing more fits, giving quotient 4, remainder 1. b is shifted back to its starting value
    /// by the end.
    /// </summary>
    public void Divide (vlong b, vlong quotient) {
	quotient.Clear();
	int shift = Bits() - b.Bits() - 1;
	if (shift > 0) {
	    b.Shl(shift);
	} else shift = 0;
	for (;;) {
	    while (CompareAbs(b,this) <= 0) {
		Sub(b);
		quotient.AddBit(shift);
	    }
	    if (shift == 0) break;
	    b.Shr(1);
	    shift--;
	}
    }

    public void Subtract(vlong X) {
	if (X.Negative != Negative) {
	    Add(X);
	} else if (CompareAbs(this, X) >= 0) {
	    Sub(X);
	} else {
	    // Here |X| exceeds |this|, so the result is X - this with the opposite sign.
	    Negative = !Negative; RSub(X);
	}
    }

    /// <summary>
    /// N of zero or less returns 1.
    /// </summary>
    public static vlong Power(vlong x, int N) {
	vlong r = (vlong)1;
	while (N-- > 0) r *= x;
	return r;
    }

    public static int Compare(vlong a, vlong b) {
	if (a.Negative == b.Negative) {
	    int r = CompareAbs(a,b);
	    if (a.Negative) r = -r;
	    return r;
	} else {
	    // Norm clears the sign of zero, so differing signs mean neither value is zero and the
	    // positive one is greater.
	    if (b.Negative) return 1;
	    return -1;
	}
    }

    /// <summary>
    /// Binary search for the top set bit of the highest word, halving the probe width from 16 to 1:
    /// the value 1 gives 1 and 0x80000000 gives 1+16+8+4+2+1 = 32.
    /// </summary>
    public int Bits() {
	if (Used == 0) return 0;
	int bit = (Used-1) * BPU + 1;
	uint V = Value[Used-1];
	int sh = 16;
	uint m = 0xffff0000, mm = 0x00010000;
	for (;;) {
	    if ((V & m) != 0) {
		bit += sh;
		sh >>= 1;
		if (sh == 0) break;
		mm <<= sh;
		m = (m+mm) & m;
		m <<= sh;
	    } else {
		sh >>= 1;
		if (sh == 0) break;
		m >>= sh;
		m = (m+mm) & m;
		mm >>= sh;
	    }
	}
	return bit;
    }

    public bool TestBit(int i) {
	uint v = Value[i / BPU];
	uint mask = (uint)1 << (i % BPU);
	return (v & mask) != 0;
    }

    public void AddBit(int i) {
	int p = i / BPU;
	uint mask = (uint)1 << (i % BPU);
	Reserve(p+1);
	Acc(p, mask, false);
    }

    public static vlong Gcd (vlong x, vlong y) {
	for (;;) {
	    if (y == (vlong)0) return x;
	    x %= y;
	    if (x == (vlong)0) return y;
	    y %= x;
	}
    }

    /// <summary>
    /// Extended Euclid keeping only one Bezout coefficient; each round Divide leaves the remainder
    /// in b and the quotient in q before the swaps. A negative result is lifted into range by
    /// adding m. Alloc presizes the working values to m's length.
    /// </summary>
    public static vlong ModInv (vlong a, vlong m) {
	vlong x = 1, y = 0, b = m.Copy(), r = a.Copy();
	vlong q = 0, p = 0;
	y.Alloc(m.Used);
	x.Alloc(m.Used);
	p.Alloc(m.Used);
	while (r != (vlong)0) {
	    b.Divide(r,q);
	    vlong T = b; b = r; r = T;
	    p.Multiply(q,x);
	    y.Subtract(p);
	    T = x; x = y; y = T;
	}
	if (y < (vlong)0) y += m;
	return y;
    }

    static Montgomery CM;
    public static vlong ModExp (vlong a, vlong e, vlong m) {
	Montgomery cm = CM;
	if (cm == null || cm.m != m) {
	    cm = new Montgomery(m);
	    CM = cm;
	}
	return cm.Exp(a,e);
    }

    public override string ToString() {
	return (Negative ? "-" : "") +
	    (Used > 1 ? ".."+Used+".." : Get(0).ToString());
    }

    const int BPU = 32;		// Bits per digit
    uint[] Value;
    int Used;
    bool Negative;

    /// <summary>
    /// Grows the array to hold N words while keeping Used, so later growth need not copy.
    /// </summary>
    public void Alloc (int N) {
	int O = Used;
	Reserve(N);
	Used = O;
    }

    void Clear() {
	if (Value != null) Array.Clear(Value,0,Used);
	Used = 0;
    }

    public vlong Copy() {
	vlong r = new vlong();
	r.Negative = Negative;
	r.Reserve(Used);
	if (Used > 0) Array.Copy(Value,r.Value,Used);
	return r;
    }

    public void Add (vlong X) {
	Reserve(X.Used);
	for (int i = 0; i < X.Used; i++) {
	    Acc(i,X.Value[i],false);
	}
	Norm();
    }

    public void Sub (vlong X) {
	for (int m = X.Used, i = 0; i < m; i++) {
	    uint T = Value[i];
	    uint x = X.Value[i];
	    Value[i] = T - x;
	    if (T < x) {
		// Borrow
		int p = i;
		do {
		    uint TT = Value[++p];
		    Value[p] = TT-1;
		    if (TT != 0) break;
		} while (true);
	    }
	}
	Norm();
    }

    public void RSub (vlong X) {
	// Compute X - this, overwriting this.
	Reserve(X.Used);
	uint b = 0;
	for (int m = (int)X.Used, i = 0; i < m; i++) {
	    uint T = Value[i];
	    uint x = X.Value[i];
	    Value[i] = x - (T + b);
	    if (x == 0) {
		b = (b <= 0 && T <= 0) ? 0U : 1U;
	    } else {
		x -= b;
		b = (T > x) ? 1U : 0U;
	    }
	}
	Norm();
    }

    public void Shr (int x) {
	int dw = x / BPU;
	x %= BPU;
	for (int i = 0; i < Used; i++) {
	    // Get yields 0 past Used, so zeros shift in from the top.
	    uint v = Get(i+dw);
	    if (x != 0) {
		v >>= x;
		v += Get(i+dw+1) << (BPU-x);
	    }
	    Value[i] = v;
	}
	Norm();
    }

    public void Shl (int x) {
	int dw = x / BPU;
	x %= BPU;
	if (x == 0) WShl(dw);
	else {
	    int i = Used;
	    Reserve(Used+dw+1);
	    while (i > 0) {
		i--;
		uint v = Value[i];
		// The source word is cleared before OR-ing so its old bits never mix with the shifted
		// result when dw is 0.
		Value[i] = 0;
		Value[i+dw] |= v << x;
		Value[i+dw+1] |= v >> (BPU-x);
	    }
	}
	Norm();
    }

    public void WShl (int delta) {
	if (delta == 0) return;
	int i = Used;
	Reserve(i+delta);
	while (i > 0) {
	    i--;
	    Value[i+delta] = Value[i];
	    Value[i] = 0;
	}
    }

    public void MulMod2 (vlong a, vlong b, int keep) {
	// Compute bottom keep bits of a * b.
	Clear();
	// Only the words below keep bits are reserved; carries past them are discarded through Inc
	// with NoExtend. For keep = 40, two words are kept and the top one is masked to 8 bits.
	Reserve((keep+BPU-1)/BPU);
	for (int i = 0; i < a.Used; i++) {
	    uint v = a.Value[i];
	    for (int j = 0, J = b.Used; j < J; j++) {
		int k = i + j; if (k >= Used) break;
		ulong c = (ulong)v * b.Value[j];
		uint lo = (uint)c, hi = (uint)(c>>BPU);
		uint tot = Value[k] + lo; Value[k] = tot;
		if (tot < lo) Inc(k,true);
		k++; if (k >= Used) break;
		tot = Value[k] + hi; Value[k] = tot;
		if (tot < hi) Inc(k,true);
	    }
	}
	keep %= BPU;
	if (keep != 0) Value[Used-1] &= (((uint)1<<keep)-1);
	Norm();
    }

    /// <summary>
    /// Sets Used to N when growing, so callers run Norm afterwards to drop zero words.
    /// </summary>
    void Reserve(int N) {
	if (N > Used) {
	    int P = (Value == null ? 0 : Value.Length);
	    if (P < N) {
		uint[] B = new uint[N];
		if (Value != null) Array.Copy(Value,B,Used);
		Value = B;
	    }
	    Used = N;
	}
    }

    vlong Norm() {
	while (Used > 0 && Value[Used-1] == 0) Used--;
	if (Used == 0) Negative = false;
	return this;
    }

    // Debug aids

    static void Assert (bool cond) {
	if (!cond) throw new Exception("Assert Error");
    }

    static void AssertEqual (vlong x, vlong y) {
	if (x != y) throw new Exception("Assert Error");
    }

    /// <summary>
    /// With NoExtend, a carry off the top word is dropped, which MulMod2 relies on to truncate.
    /// </summary>
    void Inc (int k, bool NoExtend) {
	do {
	    k++;
	    if (k >= Used) {
		if (NoExtend) return;
		Reserve(k+1);
	    }
	    uint T = Value[k] + 1;
	    Value[k] = T;
	    if (T != 0) return;
	} while (true);
    }

    void Acc (int k, uint V, bool NoExtend) {
	if (k >= Used) {
	    Assert(NoExtend);
	    return;
	}
	uint tot = Value[k] + V;
	Value[k] = tot;
	if (tot >= V) return;
	Inc(k,NoExtend);
    }

    /// <summary>
    /// Comparing word counts first is valid only because Norm leaves no leading zero words.
    /// </summary>
    static int CompareAbs (vlong a, vlong b) {
	if (a.Used > b.Used) return 1;
	if (a.Used < b.Used) return -1;
	int j = a.Used;
	while (j > 0) {
	    --j;
	    if (a.Value[j] > b.Value[j]) return 1;
	    if (a.Value[j] < b.Value[j]) return -1;
	}
	return 0;
    }

    private uint Get(int i) {
	return i < Used ? Value[i] : 0;
    }
    
} // vlong


class Montgomery {
    public readonly vlong m;

    readonly vlong n1, R, R1, T, k;
    readonly int N;

    public Montgomery (vlong M) {
	// 0 < M (odd)
	m = M;
	N = M.Bits();
	// R is 2^N
	R = 1; R.Shl(N);
	// R - m is congruent to R, so this is the inverse of R modulo m, used to leave the Montgomery
	// domain.
	R1 = vlong.ModInv(R-m, m);
	// n = -1/M mod R
	n1 = R - vlong.ModInv(m,R);
	T = new vlong();
	k = new vlong();
    }

    public vlong Exp (vlong x, vlong e) {
	// Compute x^e mod m
	return MExp(x * R % m, e) * R1 % m;
    }

    /// <summary>
    /// T and k are scratch fields reused by every call. Since k*m is congruent to -t modulo R, t +
    /// k*m divides exactly by R, so the shift loses nothing, and one subtraction keeps the result
    /// below m.
    /// </summary>
    void Mul (vlong x, vlong y) {
	//t = x * y % R; k = t * n1 % R; x = (t + k *m) / R;
	T.MulMod2(x,y,N*2);
	k.MulMod2(T,n1,N);
	x.MulMod2(k,m,N*2);
	x.Add(T);
	x.Shr(N);
	if (x >= m) x.Sub(m);
    }

    vlong MExp (vlong t, vlong e) {
	// Input t in montgomery domain.
	int L = e.Bits();
	vlong R = this.R - m;	// R==1 in montgomery domain
	// Right-to-left binary exponentiation: the accumulator is multiplied by t when bit i of e is
	// set, then t is squared in place for the next bit.
	for (int i = 0; ; ) {
	    if (e.TestBit(i)) Mul(R,t);
	    if (++i == L) break;
	    Mul(t,t);
	}
	return R;
    }

} // Montgomery
