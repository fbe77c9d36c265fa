using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LibVLCSharp.Shared;
using CalmeLio.Converters;
using CalmeLio.Models;
using CalmeLio.Services;

namespace CalmeLio.Views;

public partial class HomeView : UserControl
{
    private const string SearchPlaceholder        = "Buscar canal...";
    private const string SearchPlaceholderMovies   = "Buscar película...";
    private const string SearchPlaceholderSeries   = "Buscar serie...";

    private readonly ApiClient _api;
    private readonly LibVLC    _libVlc;
    private readonly Branding  _branding;
    private readonly Session   _session;
    private readonly LibVLCSharp.Shared.MediaPlayer _player;

    // Categorías en bruto (sin filtrar), para poder recomputar la lista visible al editar los ajustes
    // sin volver a pedirlas al servidor. Movies/Series se cargan a petición la primera vez que se usan.
    private List<LiveCategory>   _categoriesRaw       = new();
    private List<LiveStream>     _allChannels         = new();

    private ViewMode _mode = ViewMode.Live;

    private List<LiveCategory> _movieCategoriesRaw = new();
    private List<VodStream>     _allMovies          = new();
    private bool _moviesLoaded;

    private List<LiveCategory> _seriesCategoriesRaw = new();
    private List<SeriesItem>   _allSeries           = new();
    private bool _seriesLoaded;

    private object? _currentItem;
    private bool _seekableMode;
    private Action? _retryAction;

    private Media? _currentMedia;
    private bool _theaterMode;
    private int _epgRequestId;

    // Filas guardadas para devolver la guía a su altura original al salir de la vista previa,
    // y el ancho original de la columna de vídeo.
    private readonly GridLength _heroRowHeight;
    private readonly GridLength _videoColWidth;

    // Movimiento constante del seek mientras el reproductor tiene hora fiable (películas y episodios).
    private readonly System.Windows.Threading.DispatcherTimer _seekTimer;
    private bool _userSeeking;

    // Película actualmente mostrada en la ventana emergente
    private VodStream? _popupMovie;

    // Temporizador de antirrebote para la preview: al navegar rápido entre canales, solo se atiende el
    // último tras una breve pausa, para evitar lanzar una petición (EPG) y un reinicio del stream por cada
    // casilla por la que se pasa.
    private readonly System.Windows.Threading.DispatcherTimer _playDebounceTimer;
    private LiveStream? _pendingChannel;

    // Estado para los popups de series
    private SeriesItem?          _popupSeries;
    private SeriesInfoResponse?  _popupSeriesInfo;

    public event EventHandler? LoggedOut;
    public event EventHandler<bool>? TheaterModeChanged;

    private readonly AppSettings _settings = SettingsStore.Load();

    public HomeView(ApiClient api, LibVLC libVlc, Branding branding, Session session)
    {
        _api = api;
        _libVlc = libVlc;
        _branding = branding;
        _session = session;

        InitializeComponent();

        _heroRowHeight = HeroRow.Height;
        _videoColWidth = VideoCol.Width;

        _player = new LibVLCSharp.Shared.MediaPlayer(_libVlc) { EnableHardwareDecoding = true };
        Player.MediaPlayer = _player;
        Player.Visibility = Visibility.Collapsed;

        // LibVLC raises its events on its own threads; every handler is marshalled to the UI
        // dispatcher because they all touch WPF controls. InvokeAsync does not wait for the UI
        // thread, which may itself be waiting inside a player call (Play, Stop, Dispose).
        _player.Playing += (_, _) => Dispatcher.InvokeAsync(OnPlaying);
        _player.Buffering += (_, _) => Dispatcher.InvokeAsync(OnBuffering);
        _player.EncounteredError += (_, _) => Dispatcher.InvokeAsync(OnError);
        // End of stream is treated like an error: the hero switches to the retry panel, and
        // retrying restarts the item from the beginning.
        _player.EndReached += (_, _) => Dispatcher.InvokeAsync(OnError);
        _player.Paused += (_, _) => Dispatcher.InvokeAsync(() => PlayPauseButton.Content = "▶");

        _seekTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _seekTimer.Tick += (_, _) => UpdateSeekUi();
        _seekTimer.Start();

        _playDebounceTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
        _playDebounceTimer.Tick += (_, _) => CommitPendingChannel();

        LogoImg.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo-icon.png"));
        SetPlaceholder();

        Loaded += async (_, _) => await LoadDataAsync();
        Unloaded += (_, _) =>
        {
            _seekTimer.Stop();
            _playDebounceTimer.Stop();
            _player.Stop();
            _currentMedia?.Dispose();
            _player.Dispose();
        };
    }

    /// <summary>Categorías que no están marcadas como ocultas, preservando el orden original del servidor.</summary>
    private static List<LiveCategory> VisibleCategories(List<LiveCategory> all, HashSet<string> hidden)
        => all.Where(c => !hidden.Contains(c.CategoryId)).ToList();

    private async Task LoadDataAsync()
    {
        try
        {
            Task<List<LiveCategory>> catsTask = _api.GetLiveCategoriesAsync(_session);
            Task<List<LiveStream>> streamsTask = _api.GetLiveStreamsAsync(_session);
            await Task.WhenAll(catsTask, streamsTask);

            _categoriesRaw = catsTask.Result;
            _allChannels = streamsTask.Result;

            var visible = VisibleCategories(_categoriesRaw, _settings.HiddenLive);
            CategoryList.ItemsSource = visible;
            if (visible.Count > 0)
                CategoryList.SelectedIndex = 0;
            if (ChannelList.Items.Count > 0)
                ChannelList.SelectedIndex = 0;
        }
        catch
        {
            HeroPlaceholder.Text = "No se pudo cargar el catálogo";
            ErrorPanel.Visibility = Visibility.Visible;
        }
    }

    private async Task LoadMoviesAsync()
    {
        try
        {
            Task<List<LiveCategory>> catsTask = _api.GetVodCategoriesAsync(_session);
            Task<List<VodStream>> streamsTask = _api.GetVodStreamsAsync(_session);
            await Task.WhenAll(catsTask, streamsTask);

            _movieCategoriesRaw = catsTask.Result;
            _allMovies = streamsTask.Result;
            _moviesLoaded = true;
        }
        catch { /* si falla, la sección se queda sin datos; el usuario puede reintentar cambiando de sección */ }
    }

    private async Task LoadSeriesAsync()
    {
        try
        {
            Task<List<LiveCategory>> catsTask = _api.GetSeriesCategoriesAsync(_session);
            Task<List<SeriesItem>>   seriesTask = _api.GetSeriesAsync(_session);
            await Task.WhenAll(catsTask, seriesTask);

            _seriesCategoriesRaw = catsTask.Result;
            _allSeries = seriesTask.Result;
            _seriesLoaded = true;
        }
        catch { /* si falla, la sección se queda sin datos; el usuario puede reintentar cambiando de sección */ }
    }

    private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CategoryList.SelectedItem is LiveCategory cat)
            ShowCategory(cat);
    }

    private void ShowCategory(LiveCategory cat)
    {
        SearchBox.Text = "";
        SetPlaceholder();
        PopulateChannelListForCategory(cat);
    }

    private void PopulateChannelListForCategory(LiveCategory cat)
    {
        switch (_mode)
        {
            case ViewMode.Movies:
                var movies = _allMovies.Where(m => m.CategoryId == cat.CategoryId)
                    .OrderBy(m => m.Num).ToList();
                ChannelList.ItemsSource = movies;
                _ = FillMissingPostersAsync(movies);
                break;
            case ViewMode.Series:
                var seriesInCat = _allSeries.Where(s => s.CategoryId == cat.CategoryId)
                    .OrderBy(s => s.Num).ToList();
                ChannelList.ItemsSource = seriesInCat;
                _ = FillMissingSeriesPostersAsync(seriesInCat);
                break;
            default:
                ChannelList.ItemsSource = _allChannels.Where(c => c.CategoryId == cat.CategoryId)
                    .OrderBy(c => c.Num).ToList();
                break;
        }
    }

    private void ChannelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ChannelList.SelectedItem is LiveStream ch)
            PlayChannel(ch);
        else if (ChannelList.SelectedItem is VodStream movie)
            ShowMoviePopup(movie);
        else if (ChannelList.SelectedItem is SeriesItem series)
            ShowSeriesPopup(series);
        // A poster opens its popup instead of staying selected: clearing the selection lets a
        // later click on the same poster raise this event again.
        if (ChannelList.SelectedItem is VodStream or SeriesItem)
            ChannelList.SelectedItem = null;
    }

    // =========================================================================
    //  MOVIE POPUP
    // =========================================================================

    private async void ShowMoviePopup(VodStream movie)
    {
        _popupMovie = movie;

        // Ocultar player mientras se ve el popup (WPF no deja overlay encima de HwndHost)
        Player.Visibility = Visibility.Collapsed;

        // Mostrar datos básicos al instante con lo que ya tenemos
        PopupTitle.Text             = movie.Name;
        PopupPoster.Source          = UrlToImageSourceConverter.TryLoad(movie.PosterUrl);
        PopupBackdrop.Source        = UrlToImageSourceConverter.TryLoad(movie.PosterUrl);
        PopupMeta.Text              = string.Join("   ", new[] { movie.DisplayYear, movie.Genre }
                                          .Where(s => !string.IsNullOrWhiteSpace(s)));
        PopupSynopsis.Text          = "Cargando información...";
        MoviePopupOverlay.Visibility = Visibility.Visible;

        await EnsurePosterAsync(movie);
        // The await may finish after the user has closed this popup or opened another film. The
        // poster is only applied if this film is still the one on screen.
        if (_popupMovie == movie && !string.IsNullOrEmpty(movie.PosterUrl))
        {
            PopupPoster.Source = UrlToImageSourceConverter.TryLoad(movie.PosterUrl);
            PopupBackdrop.Source = PopupPoster.Source;
        }

        // Obtener sinopsis y género desde la API
        VodInfoMeta? meta = null;
        try { meta = await _api.GetVodInfoAsync(_session, movie.StreamId); }
        catch { /* silent – use what we have */ }

        // Same guard after the second await. Without it, a slow reply would write one film's
        // synopsis into another film's popup.
        if (_popupMovie != movie) return; // usuario cerró o cambió de película

        string synopsis = meta?.Plot ?? meta?.Description ?? "";
        string genre    = movie.Genre ?? meta?.Genre ?? "";
        // The year falls back to the first four characters of ReleaseDate, e.g. "2019-05-03" gives
        // "2019". Shorter strings are ignored, so the slice can never go out of range.
        string year     = movie.DisplayYear ?? (meta?.ReleaseDate?.Length >= 4
                            ? meta.ReleaseDate[..4] : null);

        var line = string.Join("   ", new[] { year, meta?.Duration, genre }
                                .Where(s => !string.IsNullOrWhiteSpace(s)));
        if (!string.IsNullOrWhiteSpace(line))
            PopupMeta.Text = line;

        PopupSynopsis.Text = string.IsNullOrWhiteSpace(synopsis)
            ? "Sin descripción disponible."
            : synopsis;
    }

    private void HideMoviePopup()
    {
        MoviePopupOverlay.Visibility = Visibility.Collapsed;
        _popupMovie = null;
        // Restaurar el player si hay reproducción en curso
        if (_player.IsPlaying)
            Player.Visibility = Visibility.Visible;
    }

    private void ClosePopup_Click(object sender, RoutedEventArgs e)
        => HideMoviePopup();

    private void MoviePopupOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        => HideMoviePopup();  // click fuera de la card

    private void MoviePopupCard_MouseDown(object sender, MouseButtonEventArgs e)
        => e.Handled = true;  // click dentro de la card no cierra

    private void PopupPlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (_popupMovie is null) return;
        var movie = _popupMovie;
        MoviePopupOverlay.Visibility = Visibility.Collapsed;
        _popupMovie = null;
        PlayMovie(movie);
    }

    private async void ShowSeriesPopup(SeriesItem series)
    {
        _popupSeries = series;
        _popupSeriesInfo = null;
        Player.Visibility = Visibility.Collapsed;

        SeriesPopupTitle.Text = series.Name;
        SeriesPopupPoster.Source = UrlToImageSourceConverter.TryLoad(series.PosterUrl);
        SeriesPopupBackdrop.Source = SeriesPopupPoster.Source;
        SeriesPopupMeta.Text = string.Join("   ", new[] { series.DisplayYear, series.Genre }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        SeasonCombo.ItemsSource = null;
        EpisodeList.ItemsSource = null;
        SeriesPopupOverlay.Visibility = Visibility.Visible;

        // Enriquecer el poster con OMDb antes de cargar los episodios.
        await EnsureSeriesPosterAsync(series);
        if (_popupSeries == series && !string.IsNullOrEmpty(series.PosterUrl))
        {
            SeriesPopupPoster.Source = UrlToImageSourceConverter.TryLoad(series.PosterUrl);
            SeriesPopupBackdrop.Source = SeriesPopupPoster.Source;
        }

        SeriesInfoResponse? info = null;
        try { info = await _api.GetSeriesInfoAsync(_session, series.SeriesId); }
        catch { /* silencioso: el popup muestra la portada aunque no haya episodios */ }

        // Same stale-reply guard as in the film popup. Without it, _popupSeriesInfo and the season
        // list would belong to the wrong series.
        if (_popupSeries != series) return; // usuario cerró o cambió de serie

        _popupSeriesInfo = info;
        var seasons = (info?.Episodes?.Keys ?? Enumerable.Empty<string>())
            .OrderBy(k => int.TryParse(k, out var v) ? v : 0).ToList();
        SeasonCombo.ItemsSource = seasons;
        if (seasons.Count > 0)
            SeasonCombo.SelectedIndex = 0;
    }

    private void SeasonCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing SeasonCombo.ItemsSource also fires this handler with no selection. The episode
        // list is emptied rather than left showing the previous series.
        if (SeasonCombo.SelectedItem is not string season || _popupSeriesInfo?.Episodes is null)
        {
            EpisodeList.ItemsSource = null;
            return;
        }
        EpisodeList.ItemsSource = _popupSeriesInfo.Episodes.TryGetValue(season, out var episodes)
            ? episodes
            : new List<Episode>();
    }

    private void EpisodeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The series name is read before _popupSeries is cleared, because PlayEpisode needs it for
        // the hero title.
        if (EpisodeList.SelectedItem is not Episode ep || _popupSeries is null) return;
        var seriesName = _popupSeries.Name;
        SeriesPopupOverlay.Visibility = Visibility.Collapsed;
        _popupSeries = null;
        PlayEpisode(ep, seriesName);
    }

    private void HideSeriesPopup()
    {
        SeriesPopupOverlay.Visibility = Visibility.Collapsed;
        _popupSeries = null;
        if (_player.IsPlaying)
            Player.Visibility = Visibility.Visible;
    }

    private void CloseSeriesPopup_Click(object sender, RoutedEventArgs e) => HideSeriesPopup();

    private void SeriesPopupOverlay_MouseDown(object sender, MouseButtonEventArgs e) => HideSeriesPopup();

    private void PlayChannel(LiveStream ch)
    {
        _currentItem = ch;
        _seekableMode = false;
        PrepareHeroForPlayback(ch.Name, ch.Initials, ch.StreamIcon);
        LiveRow.Visibility = Visibility.Visible;
        MovieBadge.Visibility = Visibility.Collapsed;
        MovieControls.Visibility = Visibility.Collapsed;

        // Muestra la tarjeta del canal al instante, pero antirrebota el arranque del stream por si el usuario
        // sigue navegando (al revisar la lista rápido solo se atiende el último canal seleccionado).
        _pendingChannel = ch;
        _playDebounceTimer.Stop();
        // Stop followed by Start restarts the 280 ms countdown, so only a selection that stays
        // still for that long starts the stream.
        _playDebounceTimer.Start();
    }

    /// <summary>Arranca el stream del último canal seleccionado y carga su EPG. Solo se llama tras el antirrebote.</summary>
    private void CommitPendingChannel()
    {
        _playDebounceTimer.Stop();
        // Only the channel that is still current gets started. If the user moved to another
        // channel, a film or an episode during the 280 ms wait, _currentItem no longer matches and
        // the tick does nothing.
        if (_pendingChannel is not { } ch || _currentItem != ch) return; // se cambió de canal o de modo mientras esperaba

        var url = ApiClient.LiveUrl(_session, ch.StreamId);
        _retryAction = () => PlayChannel(ch);
        Play(url);
        // The id is bumped before the request starts, so any EPG reply still pending from an
        // earlier channel sees a stale id and is dropped.
        _ = LoadEpgAsync(ch, ++_epgRequestId);
    }

    private void PlayMovie(VodStream movie)
    {
        _currentItem = movie;
        _seekableMode = true;

        PrepareHeroForPlayback(movie.Name, movie.Initials, movie.PosterUrl);
        LiveRow.Visibility = Visibility.Collapsed;
        MovieBadgeText.Text = "PELÍCULA";
        MovieBadge.Visibility = Visibility.Visible;
        MovieControls.Visibility = Visibility.Visible;
        PlayPauseButton.Content = "⏸";

        SeekSlider.Value = 0;
        TimeLabel.Text = "00:00 / 00:00";

        // Films have no EPG. Bumping the id stops a late channel EPG reply from writing programme
        // titles over the film's hero.
        _epgRequestId++; // invalida cualquier carga de EPG en curso/olvidada

        var url = ApiClient.MovieUrl(_session, movie.StreamId, movie.ContainerExtension);
        _retryAction = () => PlayMovie(movie);
        Play(url);
        _ = FillHeroPosterAsync(movie);
    }

    private void PlayEpisode(Episode ep, string seriesName)
    {
        _currentItem = ep;
        _seekableMode = true;

        string? img = ep.Info?.MovieImage ?? ep.Info?.CoverBig;
        PrepareHeroForPlayback(seriesName + " · " + ep.DisplayTitle, InitialsHelper.From(seriesName), img);
        LiveRow.Visibility = Visibility.Collapsed;
        MovieBadgeText.Text = "EPISODIO";
        MovieBadge.Visibility = Visibility.Visible;
        MovieControls.Visibility = Visibility.Visible;
        PlayPauseButton.Content = "⏸";

        SeekSlider.Value = 0;
        TimeLabel.Text = "00:00 / 00:00";

        _epgRequestId++; // invalida cualquier carga de EPG en curso/olvidada

        var url = ApiClient.EpisodeUrl(_session, ep.Id, ep.ContainerExtension);
        _retryAction = () => PlayEpisode(ep, seriesName);
        Play(url);
    }

    private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_player.IsPlaying) _player.Pause();
        else _player.Play();
    }

    /// <summary>
    /// The step is in milliseconds: ±10 s per click.
    /// </summary>
    private void RewindButton_Click(object sender, RoutedEventArgs e) => Seek(-10000);
    private void ForwardButton_Click(object sender, RoutedEventArgs e) => Seek(+10000);

    private void Seek(long deltaMs)
    {
        // Length is 0 or negative until the media reports a duration, as with live streams, and
        // seeking is skipped until then.
        if (_player.Length <= 0) return;
        // Clamping keeps the target between 0 and the total length. For example, 5 s into a film,
        // rewinding 10 s goes to 0 instead of a negative time.
        _player.Time = Math.Clamp(_player.Time + deltaMs, 0, _player.Length);
        UpdateSeekUi();
    }

    private void SeekSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e) => _userSeeking = true;

    private void SeekSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        _userSeeking = false;
        if (_player.Length > 0)
            _player.Time = (long)(SeekSlider.Value / 1000.0 * _player.Length);
    }

    /// <summary>
    /// Actualiza la barra y el tiempo en pantalla cuando el reproductor conoce la duración del contenido
    /// y el usuario no está arrastrando la barra.
    /// </summary>
    private void UpdateSeekUi()
    {
        // The value is not written while the user drags, so the thumb is not pulled back under the
        // mouse. Live channels have _seekableMode false and never update the bar.
        if (_userSeeking || !_seekableMode) return;

        if (_player.Length > 0)
        {
            float pos = _player.Position;
            // Position can be NaN before the media is parsed. Multiplying NaN into the slider
            // value would break it, so that tick only updates the label.
            if (!float.IsNaN(pos))
                SeekSlider.Value = pos * 1000.0;
            TimeLabel.Text = FormatTime(_player.Time) + " / " + FormatTime(_player.Length);
        }
    }

    private static string FormatTime(long ms)
    {
        TimeSpan ts = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        // The hours field is shown only when needed: 3 725 000 ms gives "1:02:05" and 125 000 ms
        // gives "02:05". Negative input is clamped to 00:00.
        return ts.Hours > 0 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"mm\:ss");
    }

    // ------------------------------------------------------------------
    //  Movie poster fallback (OMDb) for posters the IPTV server has hidden.
    // ------------------------------------------------------------------

    private async Task FillHeroPosterAsync(VodStream movie)
    {
        await EnsurePosterAsync(movie);
        // The poster lookup may finish after another item has started playing. The hero image is
        // only replaced if this film is still the current item.
        if (!string.IsNullOrEmpty(movie.PosterUrl) && _currentItem == movie)
            HeroLogoImg.Source = UrlToImageSourceConverter.TryLoad(movie.PosterUrl);
    }

    /// <summary>
    /// Rellena <paramref name="movie"/>.PosterUrl desde OMDb cuando el IPTV no trae portada o la que trae
    /// (<c>stream_icon</c>) no es accesible. Solo se intenta una vez por película.
    /// </summary>
    private static async Task EnsurePosterAsync(VodStream movie)
    {
        if (movie.PosterFetchAttempted) return;
        // The flag is set before the first await, so parallel calls for the same film, from the
        // grid and the popup, only query once even if the lookup fails.
        movie.PosterFetchAttempted = true;

        if (!OmdbService.IsConfigured) return;

        // A server icon that answers within 1500 ms is kept, and the external lookup is skipped.
        if (!string.IsNullOrWhiteSpace(movie.StreamIcon) &&
            await ImageProbe.IsReachableAsync(movie.StreamIcon, 1500)) return;

        var posterUrl = await OmdbService.GetPosterAsync(movie.Name);
        // An empty result leaves PosterUrl untouched, so the existing image or the initials stay.
        if (!string.IsNullOrEmpty(posterUrl))
            movie.PosterUrl = posterUrl;
    }

    /// <summary>Variante en bloque de <see cref="EnsurePosterAsync"/>, una petición a OMDb por película en paralelo.</summary>
    private static async Task FillMissingPostersAsync(IEnumerable<VodStream> movies)
        => await Task.WhenAll(movies.Select(EnsurePosterAsync));

    // ------------------------------------------------------------------
    //  Series poster fallback (OMDb) for posters the IPTV server has hidden.
    // ------------------------------------------------------------------

    /// <summary>Igual que <see cref="EnsurePosterAsync"/> para películas, para <see cref="SeriesItem"/>.</summary>
    private static async Task EnsureSeriesPosterAsync(SeriesItem series)
    {
        if (series.PosterFetchAttempted) return;
        // Set before any await for the same reason as with films: a single attempt per series,
        // whatever the outcome.
        series.PosterFetchAttempted = true;

        if (!OmdbService.IsConfigured) return;

        if (!string.IsNullOrWhiteSpace(series.Cover) &&
            await ImageProbe.IsReachableAsync(series.Cover, 1500)) return;

        var posterUrl = await OmdbService.GetPosterAsync(series.Name);
        if (!string.IsNullOrEmpty(posterUrl))
            series.PosterUrl = posterUrl;
    }

    /// <summary>Igual que <see cref="FillMissingPostersAsync"/> para películas, para <see cref="SeriesItem"/>.</summary>
    private static async Task FillMissingSeriesPostersAsync(IEnumerable<SeriesItem> items)
        => await Task.WhenAll(items.Select(EnsureSeriesPosterAsync));

    private void PrepareHeroForPlayback(string name, string initials, string? logoUrl)
    {
        IdleHint.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
        Player.Visibility = Visibility.Collapsed;
        BufferingPanel.Visibility = Visibility.Visible;
        FullscreenButton.Visibility = Visibility.Collapsed;
        HeroPlaceholder.Visibility = Visibility.Collapsed;
        HeroLogoBox.Visibility = Visibility.Visible;

        HeroChannelName.Text = name;
        HeroInitials.Text = initials;
        HeroLogoImg.Source = UrlToImageSourceConverter.TryLoad(logoUrl);
        HeroProgramTitle.Visibility = Visibility.Collapsed;
        HeroProgramNext.Visibility = Visibility.Collapsed;
        HeroProgramTime.Text = "";
    }

    private void Play(string url)
    {
        // The previous Media is released before the new one is created, so each Play keeps at most
        // one Media alive.
        _currentMedia?.Dispose();
        _currentMedia = new Media(_libVlc, url, FromType.FromLocation);
        // The value is in milliseconds: 3 s of network buffer before playback starts.
        _currentMedia.AddOption(":network-caching=3000");
        _player.Play(_currentMedia);
    }

    private async Task LoadEpgAsync(LiveStream ch, int requestId)
    {
        EpgInfo? epg;
        try { epg = await _api.GetShortEpgAsync(_session, ch.StreamId); }
        catch { epg = null; }

        // Any later PlayChannel commit, PlayMovie or PlayEpisode increments _epgRequestId, so this
        // check rejects replies that arrive after the user has moved on.
        if (requestId != _epgRequestId) return; // usuario cambió de canal mientras cargaba
        if (epg is null || string.IsNullOrWhiteSpace(epg.Title)) return; // sin EPG: nada que enseñar

        HeroProgramTitle.Text = epg.Title;
        HeroProgramTitle.Visibility = Visibility.Visible;
        // MinValue marks an entry with no start time. In that case the time range is left blank
        // instead of showing a bogus hour.
        HeroProgramTime.Text = epg.Start == DateTimeOffset.MinValue
            ? ""
            : $"{epg.Start.ToLocalTime():HH:mm} - {epg.Stop.ToLocalTime():HH:mm}";
        if (!string.IsNullOrWhiteSpace(epg.NextTitle))
        {
            HeroProgramNext.Text = "A continuación: " + epg.NextTitle;
            HeroProgramNext.Visibility = Visibility.Visible;
        }
    }

    private void OnPlaying()
    {
        BufferingPanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
        // The video host is drawn over any overlay, so it stays hidden while a popup is open;
        // closing the popup shows it again.
        if (new[] { MoviePopupOverlay, SeriesPopupOverlay, AccountPopupOverlay, SettingsPopupOverlay }
                .All(o => o.Visibility != Visibility.Visible))
            Player.Visibility = Visibility.Visible;
        if (!_theaterMode)
            FullscreenButton.Visibility = Visibility.Visible;
        PlayPauseButton.Content = "⏸";
    }

    private void OnBuffering()
    {
        // Con el vídeo ya visible, un re-buffer no debe volver a tapar la imagen con el cargador.
        if (Player.Visibility != Visibility.Visible)
            BufferingPanel.Visibility = Visibility.Visible;
    }

    private void OnError()
    {
        BufferingPanel.Visibility = Visibility.Collapsed;
        Player.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Visible;
        LiveRow.Visibility = Visibility.Collapsed;
        MovieBadge.Visibility = Visibility.Collapsed;
        MovieControls.Visibility = Visibility.Collapsed;
        FullscreenButton.Visibility = Visibility.Collapsed;
        HeroProgramTitle.Visibility = Visibility.Collapsed;
        HeroProgramNext.Visibility = Visibility.Collapsed;
        // Theater mode is left on error, so the retry panel in the normal layout is reachable.
        SetTheaterMode(false);
    }

    private void RetryChannel_Click(object sender, RoutedEventArgs e)
        => _retryAction?.Invoke();

    private void FullscreenButton_Click(object sender, RoutedEventArgs e)
        => SetTheaterMode(true);

    private void ExitTheaterButton_Click(object sender, RoutedEventArgs e)
        => SetTheaterMode(false);

    private void SetTheaterMode(bool on)
    {
        _theaterMode = on;
        // The saved heights and widths from the constructor are what allow the layout to be
        // restored exactly when theater mode is turned off.
        HeroRow.Height = on ? new GridLength(1, GridUnitType.Star) : _heroRowHeight;
        GuideRow.Height = on ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        // La columna de info se comprime al máximo para dar la máxima anchura posible a la vista previa.
        InfoCol.Width = on ? new GridLength(48) : new GridLength(1, GridUnitType.Star);
        VideoCol.Width = on ? new GridLength(1, GridUnitType.Star) : _videoColWidth;
        InfoPanel.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        ExitTheaterButton.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Los arcos decorativos se ocultan en modo vista previa.
        MiniCurve.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        // Outside theater mode, the fullscreen button is only offered while video is actually
        // visible.
        FullscreenButton.Visibility = on
            ? Visibility.Collapsed
            : (Player.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed);

        TheaterModeChanged?.Invoke(this, on);
    }

    /// <summary>
    /// Sale de la vista previa si estaba activa.
    /// </summary>
    public void ExitTheaterIfActive()
    {
        if (_theaterMode) SetTheaterMode(false);
    }

    /// <summary>
    /// Cambia de canal mientras estás en la vista previa (subir/bajar), siguiendo el orden de la lista.
    /// No hace nada si no se está viendo un canal en directo.
    /// </summary>
    public void ChangeChannelInTheater(int direction)
    {
        // Channel switching in theater mode only applies to live channels. Changing the selection
        // goes through ChannelList_SelectionChanged, so the usual debounce still applies.
        if (!_theaterMode || _currentItem is not LiveStream || ChannelList.Items.Count == 0) return;

        int next = ChannelList.SelectedIndex + direction;
        // Stops at either end of the list; it does not wrap around.
        if (next < 0 || next >= ChannelList.Items.Count) return;

        ChannelList.SelectedIndex = next;
    }

    private string CurrentSearchPlaceholder() => _mode switch
    {
        ViewMode.Movies => SearchPlaceholderMovies,
        ViewMode.Series => SearchPlaceholderSeries,
        _ => SearchPlaceholder
    };

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var query = SearchBox.Text.Trim();
        var placeholder = CurrentSearchPlaceholder();

        // The placeholder text is itself the box's text, so it counts as an empty query. An empty
        // query restores the selected category's list.
        if (query.Length == 0 || query == placeholder)
        {
            if (CategoryList.SelectedItem is LiveCategory cat)
                PopulateChannelListForCategory(cat);
            return;
        }

        switch (_mode)
        {
            case ViewMode.Movies:
                var movieResults = _allMovies
                    .Where(m => !_settings.HiddenMovies.Contains(m.CategoryId ?? "") &&
                                m.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(m => m.Name).ToList();
                ChannelList.ItemsSource = movieResults;
                _ = FillMissingPostersAsync(movieResults);
                break;
            case ViewMode.Series:
                var seriesResults = _allSeries
                    .Where(s => !_settings.HiddenSeries.Contains(s.CategoryId ?? "") &&
                                s.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(s => s.Name).ToList();
                ChannelList.ItemsSource = seriesResults;
                _ = FillMissingSeriesPostersAsync(seriesResults);
                break;
            default:
                ChannelList.ItemsSource = _allChannels.Where(c => !_settings.HiddenLive.Contains(c.CategoryId ?? "") &&
                    c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).OrderBy(c => c.Name).ToList();
                break;
        }
    }

    private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // Any of the three placeholders is cleared, because the text may have been set while in
        // another section.
        if (SearchBox.Text == SearchPlaceholder ||
            SearchBox.Text == SearchPlaceholderMovies ||
            SearchBox.Text == SearchPlaceholderSeries)
        {
            SearchBox.Text = "";
            SearchBox.Foreground = Brushes.White;
        }
    }

    private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(SearchBox.Text))
            SetPlaceholder();
    }

    private void SetPlaceholder()
    {
        SearchBox.Text = CurrentSearchPlaceholder();
        SearchBox.Foreground = (Brush)FindResource("DimTextBrush");
    }

    private void UpdateNavStyles()
    {
        NavHome.Style   = (Style)FindResource(_mode == ViewMode.Live    ? "RailButtonActive" : "RailButton");
        NavMovies.Style = (Style)FindResource(_mode == ViewMode.Movies  ? "RailButtonActive" : "RailButton");
        NavSeries.Style = (Style)FindResource(_mode == ViewMode.Series  ? "RailButtonActive" : "RailButton");
    }

    private void UpdateSectionHeader() => SectionHeader.Text = _mode switch
    {
        ViewMode.Movies  => "PELÍCULAS",
        ViewMode.Series  => "SERIES",
        _               => "GUÍA DE CANALES"
    };

    /// <summary>
    /// La lista de channels alterna entre filas estrechas con número (canales en directo) y una rejilla de
    /// pósters (películas y series): misma ListBox reutilizada, cambiando su plantilla, estilo de fila y panel.
    /// </summary>
    private void SetChannelListMode(ViewMode mode)
    {
        var grid = mode != ViewMode.Live;
        ChannelList.ItemTemplate = (DataTemplate)FindResource(grid ? "MovieGridTemplate" : "ChannelTemplate");
        ChannelList.ItemContainerStyle = (Style)FindResource(grid ? "MovieGridItemStyle" : "ChannelItemStyle");
        ChannelList.ItemsPanel = (ItemsPanelTemplate)FindResource(grid ? "GridPanelTemplate" : "ListPanelTemplate");
    }

    private void NavHome_Click(object sender, RoutedEventArgs e)
    {
        SetTheaterMode(false);
        if (_mode == ViewMode.Live) return;

        _mode = ViewMode.Live;
        UpdateNavStyles();
        UpdateSectionHeader();
        SetChannelListMode(ViewMode.Live);
        SetPlaceholder();
        var visible = VisibleCategories(_categoriesRaw, _settings.HiddenLive);
        CategoryList.ItemsSource = visible;
        if (visible.Count > 0)
            CategoryList.SelectedIndex = 0;
        // Returning to live keeps the channel already playing. A first channel is only
        // auto-selected when nothing live is current.
        if (_currentItem is not LiveStream && ChannelList.Items.Count > 0)
            ChannelList.SelectedIndex = 0;
    }

    private async void NavMovies_Click(object sender, RoutedEventArgs e)
    {
        SetTheaterMode(false);
        if (_mode == ViewMode.Movies) return;

        _mode = ViewMode.Movies;
        UpdateNavStyles();
        UpdateSectionHeader();
        SetChannelListMode(ViewMode.Movies);
        SetPlaceholder();

        // This awaits while the user may switch sections. Categories are only filled if the user
        // is still in Movies.
        if (!_moviesLoaded) await LoadMoviesAsync();
        if (_mode != ViewMode.Movies) return;

        var visible = VisibleCategories(_movieCategoriesRaw, _settings.HiddenMovies);
        CategoryList.ItemsSource = visible;
        if (visible.Count > 0)
            CategoryList.SelectedIndex = 0;
    }

    private async void NavSeries_Click(object sender, RoutedEventArgs e)
    {
        SetTheaterMode(false);
        if (_mode == ViewMode.Series) return;

        _mode = ViewMode.Series;
        UpdateNavStyles();
        UpdateSectionHeader();
        SetChannelListMode(ViewMode.Series);
        SetPlaceholder();

        if (!_seriesLoaded) await LoadSeriesAsync();
        if (_mode != ViewMode.Series) return;

        var visible = VisibleCategories(_seriesCategoriesRaw, _settings.HiddenSeries);
        CategoryList.ItemsSource = visible;
        if (visible.Count > 0)
            CategoryList.SelectedIndex = 0;
    }

    /// <summary>Desde cualquier sección lleva al buscador (independiente del modo actual lo único que cambia es el placeholder).</summary>
    private void NavSearch_Click(object sender, RoutedEventArgs e)
    {
        SetTheaterMode(false);
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    // =========================================================================
    //  DATOS DE CUENTA (IPTV) – se cargan a petición la primera vez que se abre el popup
    // =========================================================================

    private async void NavAccount_Click(object sender, RoutedEventArgs e)
    {
        SetTheaterMode(false);
        Player.Visibility = Visibility.Collapsed;

        AccountUsername.Text = _session.User;
        ApplyAccountInfo(_session.Info);
        AccountPopupOverlay.Visibility = Visibility.Visible;

        // Account info is fetched once and cached on the session. Later openings reuse it without
        // another request.
        if (_session.Info == null)
        {
            try
            {
                var info = await _api.GetUserInfoAsync(_session);
                _session.Info = info;
                // The reply is only applied if the popup is still open when it arrives.
                if (AccountPopupOverlay.Visibility == Visibility.Visible)
                    ApplyAccountInfo(info);
            }
            catch
            {
                // silencioso: el popup puede abrirse sin la información de la cuenta
            }
        }
    }

    private void ApplyAccountInfo(UserInfo? info)
    {
        if (info is null)
        {
            AccountStatusText.Text = "—";
            AccountStatusBadge.Background = (System.Windows.Media.Brush)FindResource("LogoBoxBrush");
            AccountExpiration.Text = "—";
            AccountMaxConnections.Text = "—";
            return;
        }

        AccountStatusText.Text = info.IsActive ? "ACTIVO" : (info.Status ?? "—").ToUpperInvariant();
        AccountStatusBadge.Background = (System.Windows.Media.Brush)FindResource(
            info.IsActive ? "SuccessBrush" : "DangerBrush");

        AccountExpiration.Text = info.DisplayExpiration;
        AccountMaxConnections.Text = string.IsNullOrWhiteSpace(info.MaxConnections) ? "—" : info.MaxConnections;
    }

    private void HideAccountPopup()
    {
        AccountPopupOverlay.Visibility = Visibility.Collapsed;
        if (_player.IsPlaying)
            Player.Visibility = Visibility.Visible;
    }

    private void CloseAccountPopup_Click(object sender, RoutedEventArgs e) => HideAccountPopup();

    private void AccountPopupOverlay_MouseDown(object sender, MouseButtonEventArgs e) => HideAccountPopup();

    // =========================================================================
    //  AJUSTES
    // =========================================================================

    private void NavSettings_Click(object sender, RoutedEventArgs e)
    {
        SetTheaterMode(false);
        Player.Visibility = Visibility.Collapsed;

        SettingsPinStep.Visibility = Visibility.Visible;
        SettingsBodyStep.Visibility = Visibility.Collapsed;
        SettingsPinInput.Password = "";
        SettingsPinError.Visibility = Visibility.Collapsed;

        SettingsPopupOverlay.Visibility = Visibility.Visible;
        SettingsPinInput.Focus();
    }

    private void SettingsPinContinue_Click(object sender, RoutedEventArgs e) => TrySettingsPin();

    private void SettingsPinInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) TrySettingsPin();
    }

    private async void TrySettingsPin()
    {
        // The PIN is compared as typed. The new PIN is trimmed before saving, so a saved value
        // never has surrounding spaces.
        if (SettingsPinInput.Password != _settings.Pin)
        {
            SettingsPinError.Visibility = Visibility.Visible;
            return;
        }

        SettingsPinError.Visibility = Visibility.Collapsed;
        SettingsPinStep.Visibility = Visibility.Collapsed;
        SettingsBodyStep.Visibility = Visibility.Visible;
        PinSavedHint.Visibility = Visibility.Collapsed;
        NewPinInput.Password = "";

        // Movies/Series se cargan a petición (la primera vez que se entra a esa sección), pero mostrar las
        // categorías a ocultar exige tener sus datos aunque el usuario no haya abierto esa sección todavía.
        if (!_moviesLoaded) await LoadMoviesAsync();
        if (!_seriesLoaded) await LoadSeriesAsync();

        LoadCategoryToggles();
    }

    private void LoadCategoryToggles()
    {
        LiveCategoriesToggle.ItemsSource = _categoriesRaw.Select(c =>
            new CategoryToggle { Id = c.CategoryId, Name = c.CategoryName, Visible = !_settings.HiddenLive.Contains(c.CategoryId) }).ToList();
        MovieCategoriesToggle.ItemsSource = _movieCategoriesRaw.Select(c =>
            new CategoryToggle { Id = c.CategoryId, Name = c.CategoryName, Visible = !_settings.HiddenMovies.Contains(c.CategoryId) }).ToList();
        SeriesCategoriesToggle.ItemsSource = _seriesCategoriesRaw.Select(c =>
            new CategoryToggle { Id = c.CategoryId, Name = c.CategoryName, Visible = !_settings.HiddenSeries.Contains(c.CategoryId) }).ToList();
    }

    private void SaveNewPin_Click(object sender, RoutedEventArgs e)
    {
        var newPin = NewPinInput.Password.Trim();
        if (string.IsNullOrWhiteSpace(newPin)) return;

        _settings.Pin = newPin;
        SettingsStore.Save(_settings);
        NewPinInput.Password = "";
        PinSavedHint.Visibility = Visibility.Visible;
    }

    /// <summary>Aplica el estado de los checkboxes sobre los ajustes en memoria.</summary>
    private void ApplyCategoryToggles()
    {
        // The toggles are rebuilt from the raw lists, so the hidden sets are fully replaced. Ids
        // no longer sent by the server drop out of the settings on save.
        if (LiveCategoriesToggle.ItemsSource is IEnumerable<CategoryToggle> live)
            _settings.HiddenLive = live.Where(t => !t.Visible).Select(t => t.Id).ToHashSet();
        if (MovieCategoriesToggle.ItemsSource is IEnumerable<CategoryToggle> movies)
            _settings.HiddenMovies = movies.Where(t => !t.Visible).Select(t => t.Id).ToHashSet();
        if (SeriesCategoriesToggle.ItemsSource is IEnumerable<CategoryToggle> series)
            _settings.HiddenSeries = series.Where(t => !t.Visible).Select(t => t.Id).ToHashSet();
    }

    private void CloseSettingsPopup_Click(object sender, RoutedEventArgs e)
    {
        // Only closing with this button saves. Cancel and clicking outside discard the checkbox
        // changes, but a PIN already saved stays saved.
        ApplyCategoryToggles();
        SettingsStore.Save(_settings);
        HideSettingsPopup();
        RefreshCurrentCategoryList();
    }

    private void CancelSettingsPopup_Click(object sender, RoutedEventArgs e) => HideSettingsPopup();

    private void HideSettingsPopup()
    {
        SettingsPopupOverlay.Visibility = Visibility.Collapsed;
        if (_player.IsPlaying)
            Player.Visibility = Visibility.Visible;
    }

    private void SettingsPopupOverlay_MouseDown(object sender, MouseButtonEventArgs e) => HideSettingsPopup();

    /// <summary>Recalcula la lista de categorías visibles del modo activo y conserva la selección si sigue visible.</summary>
    private void RefreshCurrentCategoryList()
    {
        List<LiveCategory> visible = _mode switch
        {
            ViewMode.Movies => VisibleCategories(_movieCategoriesRaw, _settings.HiddenMovies),
            ViewMode.Series => VisibleCategories(_seriesCategoriesRaw, _settings.HiddenSeries),
            _               => VisibleCategories(_categoriesRaw, _settings.HiddenLive),
        };

        // The selected id is captured before ItemsSource is replaced, since changing the source
        // clears the selection.
        var previouslySelectedId = (CategoryList.SelectedItem as LiveCategory)?.CategoryId;

        CategoryList.ItemsSource = visible;

        var reselected = visible.FirstOrDefault(c => c.CategoryId == previouslySelectedId);
        if (reselected is not null)
            CategoryList.SelectedItem = reselected;
        else if (visible.Count > 0)
            CategoryList.SelectedIndex = 0;
    }

    /// <summary>
    /// Item del checklist de visibilidad de categorías en el popup de ajustes. Todas las categorías aparecen
    /// marcadas salvo las que el usuario haya ocultado explícitamente.
    /// </summary>
    private class CategoryToggle
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public bool Visible { get; set; } = true;
    }

    private enum ViewMode
    {
        Live,
        Movies,
        Series
    }

    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        // The player is stopped before the event is raised. Disposal stays with Unloaded.
        _player.Stop();
        LoggedOut?.Invoke(this, EventArgs.Empty);
    }
}
