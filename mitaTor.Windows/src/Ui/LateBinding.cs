/*
 * Creates objects and calls methods found by reflection, filling each parameter from a
 * LateBindingContext instead of relying on fixed signatures. Type lookups scan this assembly and
 * the API-client assembly. Utworz tries public constructors in a set order and asks
 * ZbudujArgumenty for an argument array. That builder matches parameters by type and then by
 * substrings of the lowercased parameter name, and it recurses into Utworz through
 * SprobujZbudowacZaleznosc for other types. If a type's name mentions options, settings or config,
 * its writable properties are then set by similar name rules. WywolajAsync reuses the same
 * argument builder for methods and unwraps task results.
 */
using System.Net.Http;
using System.Reflection;
using mitaTor.Core.Api;
using mitaTor.Core.Logging;

namespace mitaTor.Windows.Ui;

/// <summary>
/// Późne wiązanie typów i metod — całe zacieranie (obfuskacja) to wyłącznie zmiana
/// nazw wyszukiwanych typów w jednym miejscu. Reszta jest odporna na zmianę nazw.
///
/// Zasada: nie wymagamy od konstruktora konkretnych typów parametrów. Dla każdego
/// parametru szukamy obiektu, który mu odpowiada (istniejący na liście albo już
/// zbudowany), preferując konstruktory o większej liczbie parametrów (bogatszy).
/// </summary>
internal static class LateBinding
{
    /// <summary>
    /// The two assemblies scanned for types may be the same one, which WszystkieTypy collapses with
    /// Distinct.
    /// </summary>
    private static IEnumerable<Assembly> Zestawy()
    {
        yield return typeof(LateBinding).Assembly;
        yield return typeof(IGarvolinApiClient).Assembly;
    }

    /// <summary>
    /// Types are yielded lazily and the assemblies are re-read on each call, so ZnajdzTyp scans
    /// again for every name it tries.
    /// </summary>
    private static IEnumerable<Type> WszystkieTypy()
    {
        foreach (var z in Zestawy().Distinct())
        {
            Type?[] typy;
            // When some types fail to load, the exception still carries the ones that did load,
            // with null slots that are dropped below. Any other failure skips that assembly.
            try { typy = z.GetTypes(); }
            catch (ReflectionTypeLoadException e) { typy = e.Types; }
            catch { continue; }
            foreach (var t in typy)
            {
                if (t is not null) yield return t;
            }
        }
    }

    /// <summary>Szuka konkretnej klasy implementującej interfejs (preferuj nazwy z listy).</summary>
    public static Type? ZnajdzImplementacje(Type interfejs, params string[] preferowaneNazwy)
    {
        // Candidates are concrete classes assignable to the interface, in the order the assemblies
        // and GetTypes return them.
        var kandydaty = WszystkieTypy()
            .Where(t => t.IsClass && !t.IsAbstract && interfejs.IsAssignableFrom(t))
            .ToList();

        if (kandydaty.Count == 0) return null;

        // Preferred names are compared case-sensitively with the short Name, and their list order
        // is the priority. With no list or no match, the first candidate wins, which is how
        // SprobujZbudowacZaleznosc resolves interfaces and abstract classes.
        foreach (var nazwa in preferowaneNazwy)
        {
            var dopasowanie = kandydaty.FirstOrDefault(t =>
                string.Equals(t.Name, nazwa, StringComparison.Ordinal));
            if (dopasowanie is not null) return dopasowanie;
        }

        return kandydaty[0];
    }

    /// <summary>Szuka typu po nazwie (FullName lub Name).</summary>
    public static Type? ZnajdzTyp(params string[] nazwy)
    {
        // Each name is tried against every type before the next name, so the earliest name in the
        // list that resolves wins.
        foreach (var nazwa in nazwy)
        {
            var t = WszystkieTypy().FirstOrDefault(x =>
                string.Equals(x.FullName, nazwa, StringComparison.Ordinal) ||
                string.Equals(x.Name, nazwa, StringComparison.Ordinal));
            if (t is not null) return t;
        }
        return null;
    }

    /// <summary>
    /// Tworzy obiekt: uzupełnia parametry konstruktora zależnościami z bieżącego
    /// kontekstu. Jeżeli parametr jest klasą (konkretną lub abstrakcyjną) albo
    /// interfejsem, próbuje go też zbudować rekurencyjnie przez jego publiczny konstruktor.
    /// </summary>
    public static object Utworz(Type typ, LateBindingContext ctx, int glebokosc = 0)
    {
        var konstruktory = typ.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
            .OrderBy(c => c.GetParameters().Any(p => p.ParameterType == typeof(HttpClient)) ? 1 : 0)
            .ThenByDescending(c => c.GetParameters().Length);

        // Collects the signatures of rejected constructors for the error message. If it stays
        // empty, the type has no public instance constructor.
        var proby = new List<string>();

        foreach (var konstruktor in konstruktory)
        {
            var argumenty = ZbudujArgumenty(konstruktor.GetParameters(), ctx, glebokosc);
            if (argumenty is null)
            {
                proby.Add($"({string.Join(", ", konstruktor.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name))})");
                continue;
            }

            // Exceptions thrown by the constructor itself are not caught here. At nested levels,
            // SprobujZbudowacZaleznosc turns them into a null dependency.
            var obiekt = konstruktor.Invoke(argumenty);
            // This runs for every object built, nested dependencies included, and may overwrite
            // values the constructor just set.
            ZastosujUstawieniaOpcji(obiekt, ctx);
            return obiekt;
        }

        throw new InvalidOperationException(
            $"Nie udało się utworzyć obiektu {typ.Name} — żadnego konstruktora nie da się wypełnić. " +
            $"Sprawdzone konstruktory: {(proby.Count == 0 ? "brak publicznych" : string.Join("; ", proby))}.");
    }

    /// <summary>Szuka metody po nazwie; przy kilku przeciążeniach wybiera tę o najmniejszej liczbie parametrów.</summary>
    public static MethodInfo? ZnajdzMetode(Type typ, params string[] nazwy)
    {
        foreach (var nazwa in nazwy)
        {
            // Searches public instance methods, inherited ones included. Among same-named
            // overloads the fewest parameters win, and ties keep reflection's order.
            var metoda = typ
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => string.Equals(m.Name, nazwa, StringComparison.Ordinal))
                .OrderBy(m => m.GetParameters().Length)
                .FirstOrDefault();
            if (metoda is not null) return metoda;
        }
        return null;
    }

    /// <summary>Wywołuje metodę (synchroniczną lub asynchroniczną) z parametrami z kontekstu.</summary>
    public static async Task<object?> WywolajAsync(MethodInfo metoda, object cel, LateBindingContext ctx)
    {
        // Built at depth zero, so class or interface parameters can still be constructed up to
        // three nested levels.
        var argumenty = ZbudujArgumenty(metoda.GetParameters(), ctx, 0)
            ?? throw new InvalidOperationException(
                $"Nie potrafię wypełnić parametrów metody {metoda.DeclaringType?.Name}.{metoda.Name}.");

        object? wynik;
        try
        {
            wynik = metoda.Invoke(cel, argumenty);
        }
        catch (TargetInvocationException tie) when (tie.InnerException is not null)
        {
            // Unwraps the reflection wrapper so callers catch the exception the invoked method
            // actually threw.
            throw tie.InnerException;
        }

        // A returned Task is awaited. Any other value, including null, is passed through
        // unchanged.
        if (wynik is Task zadanie)
        {
            await zadanie.ConfigureAwait(false);
            var typZadania = zadanie.GetType();
            // Only a declared Task<T> carries a result; a plain Task yields null after completion,
            // even when the runtime task type is generic.
            if (metoda.ReturnType.IsGenericType)
            {
                // The result is read by reflection because T is not known statically; a Task<int>
                // yields the boxed int.
                return typZadania.GetProperty("Result")?.GetValue(zadanie);
            }
            return null;
        }

        return wynik;
    }

    /// <summary>
    /// Fills one slot per parameter, checking types in a fixed order. It returns null as soon as a
    /// required parameter cannot be matched, which makes Utworz try the next constructor and
    /// WywolajAsync throw.
    /// </summary>
    private static object?[]? ZbudujArgumenty(ParameterInfo[] parametry, LateBindingContext ctx, int glebokosc)
    {
        var wynik = new object?[parametry.Length];

        for (var i = 0; i < parametry.Length; i++)
        {
            var p = parametry[i];
            // Nullable value types are unwrapped, so an int? parameter follows the int rules.
            var typ = Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType;
            // Lowercased so the lowercase fragments in the name rules match regardless of case. A
            // missing name becomes empty and matches no fragment.
            var nazwa = (p.Name ?? string.Empty).ToLowerInvariant();

            // A parameter of a type assignable to the API client interface gets the context
            // client. Without a client, only a parameter with a default value survives.
            if (typeof(IGarvolinApiClient).IsAssignableFrom(typ))
            {
                if (ctx.Client is null)
                {
                    if (!p.HasDefaultValue) return null;
                    wynik[i] = p.DefaultValue;
                    continue;
                }
                wynik[i] = ctx.Client;
                continue;
            }

            if (typeof(IDriveLogger).IsAssignableFrom(typ))
            {
                wynik[i] = ctx.Logger; // może być null — logowanie jest opcjonalne
                continue;
            }

            if (typ == typeof(HttpClient))
            {
                // Each such parameter gets a new client with a ten-minute timeout. Utworz tries
                // constructors that need one last.
                wynik[i] = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                continue;
            }

            if (typ == typeof(CancellationToken))
            {
                wynik[i] = CancellationToken.None;
                continue;
            }

            if (typ == typeof(char))
            {
                // Every char parameter receives the drive letter, whatever its name.
                wynik[i] = ctx.Settings.DriveLetterChar;
                continue;
            }

            if (typ == typeof(string))
            {
                var wartosc = DopasujTekst(nazwa, ctx);
                if (wartosc is null)
                {
                    if (!p.HasDefaultValue) return null;
                    wynik[i] = p.DefaultValue;
                    continue;
                }
                wynik[i] = wartosc;
                continue;
            }

            if (typ == typeof(long) || typ == typeof(int))
            {
                var liczba = DopasujLiczbe(nazwa, typ, ctx);
                if (liczba is null)
                {
                    if (!p.HasDefaultValue) return null;
                    wynik[i] = p.DefaultValue;
                    continue;
                }
                wynik[i] = liczba;
                continue;
            }

            if (typ == typeof(bool))
            {
                // A bool never rejects a constructor: it gets its declared default, otherwise
                // false.
                wynik[i] = p.HasDefaultValue ? p.DefaultValue : false;
                continue;
            }

            if (typ == typeof(Uri))
            {
                // A non-absolute ApiBaseUrl makes this line throw rather than return null.
                wynik[i] = new Uri(ctx.Settings.ApiBaseUrl);
                continue;
            }

            // Spróbuj zbudować zależność rekurencyjnie.
            var zalezny = SprobujZbudowacZaleznosc(typ, ctx, glebokosc);
            if (zalezny is not null)
            {
                wynik[i] = zalezny;
                continue;
            }

            // Nieznane — opcjonalne / domyślne, a jak nie ma to odpuść konstruktor.
            if (p.HasDefaultValue)
            {
                wynik[i] = p.DefaultValue;
                continue;
            }
            return null;
        }

        return wynik;
    }

    private static object? SprobujZbudowacZaleznosc(Type typ, LateBindingContext ctx, int glebokosc)
    {
        // Stops recursion: a call at depth 0 builds dependencies at depths 1, 2 and 3, and a
        // parameter met at depth 3 is not built. This also ends cycles between types.
        if (glebokosc >= 3) return null;
        // These kinds are never constructed, so the caller uses a declared default or rejects the
        // constructor.
        if (typeof(Delegate).IsAssignableFrom(typ) || typ.IsArray || typ.IsPrimitive || typ.IsEnum) return null;

        try
        {
            var doUtworzenia = typ;
            if (typ.IsInterface || typ.IsAbstract)
            {
                // With no preferred names, this takes the first implementation found.
                var konkretny = ZnajdzImplementacje(typ);
                if (konkretny is null) return null;
                doUtworzenia = konkretny;
            }
            return Utworz(doUtworzenia, ctx, glebokosc + 1);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Ustawia pola klasy-opcji (Options/Settings/Config) na podstawie ich nazw.
    /// </summary>
    private static void ZastosujUstawieniaOpcji(object obiekt, LateBindingContext ctx)
    {
        var typ = obiekt.GetType();
        // The name test ignores case, so a class named DriveConfiguration also qualifies.
        if (!typ.Name.Contains("Options", StringComparison.OrdinalIgnoreCase) &&
            !typ.Name.Contains("Settings", StringComparison.OrdinalIgnoreCase) &&
            !typ.Name.Contains("Config", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        foreach (var prop in typ.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!prop.CanWrite) continue;
            var nazwa = prop.Name.ToLowerInvariant();
            // Names mentioning files, sessions or tokens are protected only from the directory
            // rule; the letter and label rules still apply.
            var nieruszaj = Zawiera(nazwa, "file", "plik", "session", "sesj", "token");

            // Each property is set in its own try, so one failing setter does not stop the rest.
            try
            {
                // Checks run in order and the first match wins. VolumeLabel gets the label,
                // TempFolder gets the cache directory, and TokenCacheDir is left alone.
                if (prop.PropertyType == typeof(char) && Zawiera(nazwa, "letter", "liter"))
                {
                    prop.SetValue(obiekt, ctx.Settings.DriveLetterChar);
                    continue;
                }
                if (prop.PropertyType == typeof(string) && Zawiera(nazwa, "label", "etykiet", "volume", "wolumen"))
                {
                    // Volume-label properties always get the fixed label "garvoLin", independent of
                    // settings.
                    prop.SetValue(obiekt, "garvoLin");
                    continue;
                }
                if (prop.PropertyType == typeof(string) && !nieruszaj &&
                    Zawiera(nazwa, "temp", "cache", "dir", "katalog", "folder"))
                {
                    prop.SetValue(obiekt, AppPaths.CacheDirectory);
                    continue;
                }
                if (prop.PropertyType == typeof(Uri) &&
                    Zawiera(nazwa, "base", "address", "adres", "url", "serwer", "server") &&
                    Uri.TryCreate(ctx.Settings.ApiBaseUrl, UriKind.Absolute, out var adres))
                {
                    prop.SetValue(obiekt, adres);
                }
            }
            catch
            {
                // ustawienie opcjonalne nie może zatrzymać montowania
            }
        }
    }

    /// <summary>
    /// Rules are checked top to bottom and the first match wins. For example, mountPath returns
    /// MountRoot rather than the cache directory, and sessionUrl returns null because the exclusion
    /// comes first.
    /// </summary>
    private static string? DopasujTekst(string nazwa, LateBindingContext ctx)
    {
        // Returning null makes the caller use a declared default or reject the constructor, so
        // such values are never made up.
        if (Zawiera(nazwa, "file", "plik", "session", "sesj", "token"))
        {
            return null;
        }

        if (Zawiera(nazwa, "url", "adres", "base", "host", "endpoint", "serwer", "server"))
        {
            return ctx.Settings.ApiBaseUrl;
        }

        if (Zawiera(nazwa, "mount", "root", "punkt"))
        {
            return ctx.Settings.MountRoot;
        }

        if (Zawiera(nazwa, "letter", "liter"))
        {
            return ctx.Settings.DriveLetterChar.ToString();
        }

        if (Zawiera(nazwa, "cache", "podreczn", "temp"))
        {
            return AppPaths.CacheDirectory;
        }

        if (Zawiera(nazwa, "dir", "katalog", "folder", "path", "sciezk", "ścieżk"))
        {
            return AppPaths.CacheDirectory;
        }

        if (Zawiera(nazwa, "label", "etykiet", "volume", "wolumen", "nazwa"))
        {
            return "garvoLin";
        }

        return null;
    }

    /// <summary>
    /// Fragment order decides both the source and the unit. For a long parameter, maxBytes gets
    /// CacheLimitBytes, and maxGb gets CacheLimitGb widened to long because gb is checked before
    /// max. For the same reason, maxSize gets CacheLimitBytes. An int parameter gets CacheLimitGb
    /// in every matching case.
    /// </summary>
    private static object? DopasujLiczbe(string nazwa, Type typ, LateBindingContext ctx)
    {
        if (Zawiera(nazwa, "byte", "bajt"))
            return typ == typeof(long) ? (object)ctx.Settings.CacheLimitBytes : ctx.Settings.CacheLimitGb;

        if (Zawiera(nazwa, "gb", "gigab"))
            return typ == typeof(long) ? (object)(long)ctx.Settings.CacheLimitGb : ctx.Settings.CacheLimitGb;

        if (Zawiera(nazwa, "cache", "limit", "size", "rozmiar", "max", "quota", "capacity"))
            return typ == typeof(long) ? (object)ctx.Settings.CacheLimitBytes : ctx.Settings.CacheLimitGb;

        // An unmatched name such as timeoutMs returns null, so the caller uses a default or skips
        // the constructor.
        return null;
    }

    /// <summary>
    /// An ordinal substring test on lowercased text, so fragments only match when written in
    /// lowercase.
    /// </summary>
    private static bool Zawiera(string tekst, params string[] fragmenty) =>
        fragmenty.Any(f => tekst.Contains(f, StringComparison.Ordinal));
}
