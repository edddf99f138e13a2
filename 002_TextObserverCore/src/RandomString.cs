/*
 * Builds fixed-length random strings by drawing each character from a symbol set with a Random.
 * Unless a Random is supplied, a RandomNumberGenerator is wrapped in a Random subclass that
 * overrides Next, NextDouble and NextBytes. Each NextString call overwrites the same buffer before
 * copying it into a new string.
 */
using System.Security.Cryptography;

namespace TextObserver.Core;

public sealed class RandomString
{
    public const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    public const string Lower = "abcdefghijklmnopqrstuvwxyz";
    public const string Digits = "0123456789";
    public const string Alphanum = Upper + Lower + Digits;

    private readonly Random _rng;
    private readonly char[] _symbols;
    private readonly char[] _buffer;

    public RandomString(int length, Random random, string symbols)
    {
        if (length < 1) throw new ArgumentOutOfRangeException(nameof(length));
        if (symbols.Length < 2) throw new ArgumentException("At least two symbols are required.", nameof(symbols));

        _rng = random ?? throw new ArgumentNullException(nameof(random));
        _symbols = symbols.ToCharArray();
        // Allocated once, so every NextString call reuses this array.
        _buffer = new char[length];
    }

    public RandomString(int length, Random random) : this(length, random, Alphanum)
    {
    }

    public RandomString(int length) : this(length, RandomNumberGenerator.Create().ToRandom())
    {
    }

    /// <summary>
    /// Defaults to 21 characters from Alphanum, drawn from a cryptographic generator.
    /// </summary>
    public RandomString() : this(21)
    {
    }

    public string NextString()
    {
        for (var i = 0; i < _buffer.Length; i++)
            _buffer[i] = _symbols[_rng.Next(_symbols.Length)];

        return new string(_buffer);
    }
}

internal static class RandomNumberGeneratorExtensions
{
    public static Random ToRandom(this RandomNumberGenerator rng)
    {
        return new CryptoRandom(rng);
    }

    private sealed class CryptoRandom : Random
    {
        private readonly RandomNumberGenerator _rng;

        public CryptoRandom(RandomNumberGenerator rng) => _rng = rng;

        public override int Next()
        {
            var b = new byte[4];
            _rng.GetBytes(b);
            // Masking the sign bit maps any four bytes to 0 through int.MaxValue.
            return BitConverter.ToInt32(b, 0) & int.MaxValue;
        }

        /// <summary>
        /// NextDouble is below 1, so truncation gives 0 to maxValue-1; with 62 symbols, 0.5 yields
        /// index 31.
        /// </summary>
        public override int Next(int maxValue) => (int)(NextDouble() * maxValue);
        public override int Next(int minValue, int maxValue) => minValue + Next(maxValue - minValue);

        public override double NextDouble()
        {
            var b = new byte[8];
            _rng.GetBytes(b);
            // Keeping the top 53 bits and dividing by 2^53 gives a double in [0, 1).
            return (BitConverter.ToUInt64(b, 0) >> 11) / (double)(1UL << 53);
        }

        public override void NextBytes(byte[] buffer)
        {
            _rng.GetBytes(buffer);
        }
    }
}
