using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DesktopStyler;

// Free wallpaper sources: Wallhaven for still images (no key needed), Pexels
// and Pixabay for stock videos (each needs its own API key).
internal static class Workshop
{
    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Wallpapers");

    private static readonly HttpClient http = CreateHttp();
    private static readonly Dictionary<string, Item> seen = new(); // Key to metadata, so Download only needs the key

    // Pixabay results are cached for 24 h per query and page.
    private static readonly Dictionary<string, (DateTime at, List<Item> items)> pixabayCache = new();

    private static HttpClient CreateHttp()
    {
        // A long timeout because this one client also streams large video files in Download, and
        // the timeout covers the whole transfer.
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("DesktopStyler/1.0");
        return c;
    }

    /// <summary>
    /// Searches every enabled source at once. One source failing (rate limit,
    /// outage, rejected key) never blanks the whole search: it is reported and
    /// the rest still come through.
    ///
    /// 'source' narrows the search: "all" asks every configured source and
    /// interleaves the results, otherwise only the named one is asked.
    /// </summary>
    public static async Task<(List<Item> items, List<string> errors)> Search(Settings s, string q, int page, string source)
    {
        // Any other value, such as a misspelled name, matches no source and returns an empty
        // result with no error.
        bool Wants(string name) => source == "all" || source == name;

        var tasks = new List<(string name, Task<List<Item>> task)>();
        var errors = new List<string>();

        if (Wants("wallhaven"))
            tasks.Add(("Wallhaven", Wallhaven(q, page)));

        if (Wants("pexels"))
        {
            // A missing key is reported only when that source was asked for by name; under "all"
            // it is skipped silently so users without keys still see Wallhaven results.
            if (!string.IsNullOrEmpty(s.PexelsKey))
                tasks.Add(("Pexels", Pexels(s.PexelsKey, q, page)));
            else if (source == "pexels")
                errors.Add("Pexels needs a free API key: click \"manage API keys\".");
        }

        if (Wants("pixabay"))
        {
            if (!string.IsNullOrEmpty(s.PixabayKey))
                tasks.Add(("Pixabay", Pixabay(s.PixabayKey, q, page)));
            else if (source == "pixabay")
                errors.Add("Pixabay needs a free API key: click \"manage API keys\".");
        }

        var lists = new List<List<Item>>();
        // Tasks were all started above, so awaiting them in turn still runs the requests in
        // parallel; each await is caught on its own so one source's failure only adds an error
        // line.
        foreach (var (name, task) in tasks)
        {
            try
            {
                lists.Add(await task);
            }
            catch (Exception e)
            {
                errors.Add($"{name}: {e.Message}");
            }
        }

        var merged = Interleave(lists);
        // Every returned item is recorded, so Download can later be called with the key alone.
        // Entries are never removed, so a key stays valid for the life of the process.
        foreach (var item in merged)
            seen[item.Key] = item;
        return (merged, errors);
    }

    // Alternates results from the sources (a, b, a, b, ...) instead of simply
    // concatenating their lists, so no source's whole page comes before the
    // others. Stops drawing from a source once its own list is exhausted.
    public static List<Item> Interleave(List<List<Item>> lists) =>
        Enumerable.Range(0, lists.Count == 0 ? 0 : lists.Max(l => l.Count))
            .SelectMany(i => lists.Where(l => i < l.Count).Select(l => l[i]))
            .ToList();

    private static async Task<List<Item>> Pexels(string key, string q, int page)
    {
        // No query means Pexels' own "popular" feed, restricted to full HD or
        // better via min_width; a search asks for landscape clips instead.
        var url = q.Length == 0
            ? $"https://api.pexels.com/videos/popular?per_page=24&page={page}&min_width=1920"
            : $"https://api.pexels.com/videos/search?query={Uri.EscapeDataString(q)}&per_page=24&page={page}&orientation=landscape";
        using var req = new HttpRequestMessage(HttpMethod.Get, Api(url));
        req.Headers.TryAddWithoutValidation("Authorization", key);
        return ParsePexels(await GetJson(req));
    }

    // Wallhaven = images, Anime category only, safe purity, at least 1920x1080
    // and 16:9 or 16:10. No key needed.
    private static async Task<List<Item>> Wallhaven(string q, int page)
    {
        // No query means the toplist of the last month.
        var url = "https://wallhaven.cc/api/v1/search"
                  + $"?q={Uri.EscapeDataString(q)}"
                  + "&categories=010&purity=100&atleast=1920x1080&ratios=16x9,16x10"
                  + $"&sorting={(q.Length == 0 ? "toplist&topRange=1M" : "relevance")}&page={page}";
        using var req = new HttpRequestMessage(HttpMethod.Get, Api(url));
        return ParseWallhaven(await GetJson(req), q);
    }

    // Key is namespaced so search results can be mixed. q is empty for the
    // toplist feed, which gets a fixed title. Thumb is small for the grid;
    // Download is the real file.
    public static List<Item> ParseWallhaven(JsonElement root, string q)
    {
        var result = new List<Item>();
        if (!root.TryGetProperty("data", out var data)) return result;

        // Only the first character is uppercased; the rest of the query keeps its own case.
        var title = q.Length == 0 ? "Top anime wallpaper" : char.ToUpper(q[0]) + q[1..];

        foreach (var w in data.EnumerateArray())
        {
            var id = Str(w, "id");
            var full = Str(w, "path"); // direct URL of the actual image file
            // The id becomes part of a local file name in Download, so it is limited to lowercase
            // letters and digits.
            if (id == null || full == null || !Regex.IsMatch(id, "^[a-z0-9]+$"))
                continue; // skip malformed entries

            var thumbs = w.TryGetProperty("thumbs", out var th) ? Str(th, "large") ?? Str(th, "original") : null;

            result.Add(new Item("wallhaven:" + id, "Wallhaven", title, thumbs,
                null, "Wallhaven",
                Str(w, "url"), Int(w, "dimension_x"), 0, full, "image"));
        }
        return result;
    }

    // Keeps the file's own extension when it is a known video or image
    // format; anything unrecognised or missing falls back to .mp4.
    public static string FileExt(string url)
    {
        // Only the URL path is examined, so a query string such as "?token=..." does not become
        // the extension.
        var ext = Uri.TryCreate(url, UriKind.Absolute, out var u)
            ? Path.GetExtension(u.AbsolutePath).ToLowerInvariant() : "";
        return ext is ".mp4" or ".webm" or ".jpg" or ".jpeg" or ".png" or ".webp" ? ext : ".mp4";
    }

    private static async Task<List<Item>> Pixabay(string key, string q, int page)
    {
        var cacheKey = q + "|" + page;
        // A cached list is returned as the same instance, so later changes to it would affect the
        // cache. Only successful responses are cached, because a failing GetJson throws before the
        // store below.
        if (pixabayCache.TryGetValue(cacheKey, out var c) && DateTime.UtcNow - c.at < TimeSpan.FromHours(24))
            return c.items;

        var url = $"https://pixabay.com/api/videos/?key={Uri.EscapeDataString(key)}&q={Uri.EscapeDataString(q)}&per_page=24&page={page}&safesearch=true&order=popular";
        using var req = new HttpRequestMessage(HttpMethod.Get, Api(url));
        var items = ParsePixabay(await GetJson(req));
        pixabayCache[cacheKey] = (DateTime.UtcNow, items);
        return items;
    }

    // DESKTOPSTYLER_WORKSHOP_URL (scheme://host:port), when set, takes every API request in
    // place of the real host; path and query stay as they are.
    private static string Api(string url) =>
        Environment.GetEnvironmentVariable("DESKTOPSTYLER_WORKSHOP_URL") is { Length: > 0 } b
            ? Regex.Replace(url, "^https://[^/]+", b.TrimEnd('/')) : url;

    // One round trip; a failed response becomes an exception with a short,
    // user-facing message.
    private static async Task<JsonElement> GetJson(HttpRequestMessage req)
    {
        using var res = await http.SendAsync(req);
        var body = await res.Content.ReadAsStringAsync();
        // A success status can still carry an error text body starting with "[ERROR", which must
        // not reach the JSON parser.
        if (res.IsSuccessStatusCode && !body.StartsWith("[ERROR"))
            return JsonDocument.Parse(body).RootElement.Clone();

        var msg = (int)res.StatusCode switch
        {
            401 or 403 => "API key rejected. Check it in Connect sources.",
            429 => "too many searches, wait a minute.",
            400 when body.Contains("key", StringComparison.OrdinalIgnoreCase) => "API key rejected. Check it in Connect sources.",
            _ => $"server error {(int)res.StatusCode}.",
        };
        throw new Exception(msg);
    }

    private static int Int(JsonElement e, string p) => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
    private static string? Str(JsonElement e, string p) => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // The narrowest file at least 1920 wide, otherwise the widest there is.
    public static (int width, string link) Best(List<(int width, string link)> files)
    {
        // Concatenating the fallback order means FirstOrDefault takes a 1920+ file if there is
        // one. Widths 640, 1280, 2560, 3840 pick 2560; widths 640, 1280 pick 1280. An empty list
        // gives (0, null).
        return files.Where(f => f.width >= 1920).OrderBy(f => f.width)
            .Concat(files.OrderByDescending(f => f.width))
            .FirstOrDefault();
    }

    // The lightest rendition that still looks sharp in a grid cell: the
    // narrowest file at least 480 wide, otherwise the narrowest there is.
    private static (int width, string link) SmallPreview(List<(int width, string link)> files)
    {
        // Widths 360, 540, 1080 pick 540; widths 240, 360 pick 240, the smallest available.
        return files.Where(f => f.width >= 480)
            .OrderBy(f => f.width)
            .Concat(files.OrderBy(f => f.width))
            .FirstOrDefault();
    }

    // Pexels' video "url" is a human page, .../video/<slug>-<id>/, and the
    // slug is the only place a title survives: the video files themselves
    // carry anonymous file names.
    public static string SlugTitle(string? pageUrl)
    {
        // The trailing number is removed with an optional leading hyphen:
        // ".../video/ocean-waves-1234/" becomes "Ocean waves". A null or slug-less URL gives
        // "Untitled".
        var slug = Regex.Replace((pageUrl ?? "").TrimEnd('/').Split('/').Last(), @"-?\d+$", "").Replace('-', ' ').Trim();
        return slug.Length == 0 ? "Untitled" : char.ToUpper(slug[0]) + slug[1..];
    }

    public static List<Item> ParsePexels(JsonElement root)
    {
        var result = new List<Item>();
        if (!root.TryGetProperty("videos", out var videos)) return result;

        foreach (var v in videos.EnumerateArray())
        {
            var files = v.TryGetProperty("video_files", out var fs)
                ? fs.EnumerateArray()
                    .Where(f => Str(f, "file_type") == "video/mp4" && Int(f, "width") > 0 && Str(f, "link") != null)
                    .Select(f => (width: Int(f, "width"), link: Str(f, "link")!))
                    .ToList()
                : new List<(int width, string link)>();

            // A video with no usable MP4 rendition is skipped, since there would be nothing to
            // download.
            if (files.Count == 0) continue;
            var pick = Best(files);
            var pageUrl = Str(v, "url");
            var author = v.TryGetProperty("user", out var user) ? Str(user, "name") : null;

            result.Add(new Item(
                "pexels:" + v.GetProperty("id").GetInt64(),
                "Pexels",
                SlugTitle(pageUrl),
                Str(v, "image"),
                SmallPreview(files).link,
                author ?? "Unknown",
                pageUrl,
                pick.width,
                Int(v, "duration"),
                pick.link));
        }
        return result;
    }

    public static List<Item> ParsePixabay(JsonElement root)
    {
        var result = new List<Item>();
        if (!root.TryGetProperty("hits", out var hits)) return result;

        foreach (var h in hits.EnumerateArray())
        {
            if (!h.TryGetProperty("videos", out var vids)) continue;
            // Only the size entries actually present are kept, so Best and SmallPreview pick from
            // the real renditions.
            var sizes = new[] { "large", "medium", "small", "tiny" }
                .Where(n => vids.TryGetProperty(n, out _))
                .ToDictionary(n => n, n => vids.GetProperty(n));

            var files = sizes.Values
                .Select(sz => (w: Int(sz, "width"), link: Str(sz, "url")!))
                .Where(f => !string.IsNullOrEmpty(f.link) && f.w > 0)
                .ToList();
            if (files.Count == 0) continue;

            var pick = Best(files);
            // Thumbnails prefer medium over large to keep the grid light, falling back through the
            // other sizes; null if none has one.
            var thumb = new[] { "medium", "small", "large", "tiny" }
                .Where(sizes.ContainsKey)
                .Select(n => Str(sizes[n], "thumbnail"))
                .FirstOrDefault(t => !string.IsNullOrEmpty(t));

            var tags = Str(h, "tags") ?? "";
            result.Add(new Item(
                "pixabay:" + h.GetProperty("id").GetInt64(),
                "Pixabay",
                tags.Length == 0 ? "Untitled" : char.ToUpper(tags[0]) + tags[1..],
                thumb,
                SmallPreview(files).link,
                Str(h, "user") ?? "Unknown",
                Str(h, "pageURL"),
                pick.width,
                Int(h, "duration"),
                pick.link));
        }
        return result;
    }

    /// <summary>
    /// Downloads one result and returns the local file path. The engine takes
    /// a file path and plays it as-is, so after this there is no conversion.
    /// </summary>
    public static async Task<string> Download(string key, Action<int> progress)
    {
        if (key == null || !seen.TryGetValue(key, out var it))
            throw new ArgumentException("This result expired. Search again.");

        Directory.CreateDirectory(Folder);
        // The colon in the key is replaced because it is not allowed in Windows file names;
        // "pexels:123" becomes "pexels-123.mp4".
        var file = Path.Combine(Folder, key.Replace(':', '-') + FileExt(it.Download));
        if (File.Exists(file)) return file; // already downloaded, no need to pull it again

        // The body is written to a ".part" file and only moved into place once complete, so
        // File.Exists above never mistakes a partial file for a finished download.
        var tmp = file + ".part";
        try
        {
            using var res = await http.GetAsync(it.Download, HttpCompletionOption.ResponseHeadersRead);
            res.EnsureSuccessStatusCode();
            var total = res.Content.Headers.ContentLength ?? 0;
            long done = 0;
            // Starting at -100 makes the first known percentage (even 0) pass the 5-point test,
            // and it is never equal to -1, so an unknown size is also reported on the first chunk.
            int last = -100;
            using (var src = await res.Content.ReadAsStreamAsync())
            using (var dst = File.Create(tmp))
            {
                var buf = new byte[64 * 1024];
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    done += n;
                    var p = total > 0 ? (int)(done * 100 / total) : -1;
                    // Progress is reported only when it has risen by at least 5 points since the
                    // last report, so a 100 MB file gives about 20 callbacks rather than one per
                    // 64 KB chunk. With no Content-Length, -1 is sent once, meaning the size is
                    // unknown.
                    if (p - last >= 5 || (p < 0 && last != -1)) { last = p; progress(p); }
                }
            }
            File.Move(tmp, file, true);
            return file;
        }
        catch
        {
            // Any failure, including a cancelled or timed-out read, removes the partial file
            // before rethrowing, so the next attempt starts clean.
            File.Delete(tmp);
            throw;
        }
    }

    public record Item(
        string Key,
        string Source,
        string Title,
        string? Thumb,
        string? Preview,
        string Author,
        string? Page,
        int Width,
        int Duration,
        [property: JsonIgnore] string Download,
        string Kind = "video");
}
