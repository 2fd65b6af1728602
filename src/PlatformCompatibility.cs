// Compatibility members for .NET 5+ APIs that net48 lacks and Polyfill does not cover.
using Microsoft.EntityFrameworkCore;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using System.Security.Cryptography;

namespace ImageSystem;

/// <summary>EF Core 5's context factory (EF Core 3.1 has none).</summary>
public interface IDbContextFactory<out TContext> where TContext : DbContext
{
    TContext CreateDbContext();
}

internal static class DbContextFactoryCompatibility
{
    public static Task<TContext> CreateDbContextAsync<TContext>(this IDbContextFactory<TContext> factory, CancellationToken cancellationToken = default)
        where TContext : DbContext
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(factory.CreateDbContext());
    }
}

/// <summary>AES-GCM (System.Security.Cryptography.AesGcm is .NET Core 3+) over BouncyCastle.</summary>
internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSize;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        _key = (byte[])key.Clone();
        _tagSize = tagSizeInBytes;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        byte[] output = Run(true, nonce, plaintext.ToArray(), associatedData);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length, _tagSize).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        byte[] input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        try { Run(false, nonce, input, associatedData).CopyTo(plaintext); }
        catch (InvalidCipherTextException exception) { throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", exception); }
    }

    private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> associatedData)
    {
        GcmBlockCipher cipher = new(new AesEngine());
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce.ToArray(), associatedData.ToArray()));
        byte[] output = new byte[cipher.GetOutputSize(input.Length)];
        int length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        cipher.DoFinal(output, length);
        return output;
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}

/// <summary>System.IO.Enumeration.FileSystemName (.NET Core 2.1+): '*' matches any run of characters, '?' one character.</summary>
internal static class FileSystemName
{
    public static bool MatchesSimpleExpression(ReadOnlySpan<char> expression, ReadOnlySpan<char> name, bool ignoreCase = true)
    {
        int e = 0, n = 0, star = -1, mark = 0;
        while (n < name.Length)
        {
            if (e < expression.Length && expression[e] == '*') { star = e++; mark = n; }
            else if (e < expression.Length && (expression[e] == '?' || Same(expression[e], name[n], ignoreCase))) { e++; n++; }
            else if (star >= 0) { e = star + 1; n = ++mark; }
            else return false;
        }

        while (e < expression.Length && expression[e] == '*') e++;
        return e == expression.Length;
    }

    private static bool Same(char a, char b, bool ignoreCase) => ignoreCase ? char.ToUpperInvariant(a) == char.ToUpperInvariant(b) : a == b;
}

/// <summary>Compares objects by reference (.NET 5 System.Collections.Generic.ReferenceEqualityComparer).</summary>
internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
{
    public static ReferenceEqualityComparer Instance { get; } = new();

    private ReferenceEqualityComparer()
    {
    }

    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

    public int GetHashCode(object? obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
}

/// <summary>Control.InvokeAsync(Action, CancellationToken) of .NET 9: runs the callback on the control's UI thread.</summary>
internal static class ControlInvokeCompatibility
{
    public static Task InvokeAsync(this Control control, Action callback, CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested) return Task.FromCanceled(cancellationToken);
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        control.BeginInvoke(new Action(() =>
        {
            if (cancellationToken.IsCancellationRequested)
            {
                completion.TrySetCanceled(cancellationToken);
                return;
            }
            try
            {
                callback();
                completion.TrySetResult(true);
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        }));
        return completion.Task;
    }
}

/// <summary>Rfc2898DeriveBytes.Pbkdf2 (.NET 6+) over the instance API that net48 has.</summary>
internal static class Rfc2898DeriveBytesCompatibility
{
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var derive = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return derive.GetBytes(outputLength);
        }
    }
}

/// <summary>HighDpiMode of .NET Core 3+ WinForms.</summary>
internal enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}

/// <summary>Application.SetHighDpiMode of .NET Core 3+: .NET Framework takes DPI awareness from the application
/// manifest or configuration before the first window, so the mode cannot be changed here.</summary>
internal static class ApplicationHighDpiCompatibility
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}

/// <summary>TextBox.PlaceholderText (.NET Core 3+): a grey hint shown while the box is empty.</summary>
internal static class TextBoxPlaceholderCompatibility
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, Label> Hints = new();

    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            get => Hints.TryGetValue(textBox, out var hint) ? hint.Text : string.Empty;
            set
            {
                if (!Hints.TryGetValue(textBox, out var hint))
                {
                    hint = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Location = new Point(1, 1) };
                    hint.Click += (_, _) => textBox.Focus();
                    textBox.TextChanged += (_, _) => hint.Visible = textBox.TextLength == 0;
                    textBox.Controls.Add(hint);
                    Hints.Add(textBox, hint);
                }
                hint.Text = value ?? string.Empty;
                hint.Visible = textBox.TextLength == 0;
            }
        }
    }
}
