/*
 * The watch loop of ConnectionManager. Each round makes sure the adb server runs and the video
 * decoder loads, lists the devices, picks one (the cable first, then saved Wi-Fi and Tailscale
 * addresses), starts a session with the quiet helper when it is wanted and works, watches the
 * session until it ends or a restart is asked, and then pauses before the next round.
 */
using ZenbeLix.Interop;

namespace ZenbeLix.Core;

public sealed partial class ConnectionManager
{
    async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RoundAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Log.Error(Lang.T("Сбой в цикле подключения", "Failure in the connection loop"), ex);
                Set(new LinkStatus(LinkPhase.Failed, Detail: ex.Message));
                try { await PauseAsync(3000, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>One round: find a phone, run a session on it to its end, or wait a little.</summary>
    async Task RoundAsync(CancellationToken ct)
    {
        var problem = await _adb.EnsureServerAsync(ct).ConfigureAwait(false);
        AdbRunning = problem is null;
        if (problem is not null)
        {
            Set(new LinkStatus(LinkPhase.ToolsMissing, Detail: AdbNotStarting + problem));
            await PauseAsync(5000, ct).ConfigureAwait(false);
            return;
        }
        if (!_decoderChecked)
        {
            if (!H264Decoder.TryLoad(out var decoderProblem))
            {
                Set(new LinkStatus(LinkPhase.ToolsMissing, Detail: DecoderNotLoading + decoderProblem));
                await PauseAsync(30000, ct).ConfigureAwait(false);
                return;
            }
            _decoderChecked = true;
        }

        LastDevices = await _adb.DevicesAsync(ct).ConfigureAwait(false);
        var device = Pick(LastDevices);
        // No phone on the cable: the saved Wi-Fi and Tailscale addresses are tried, and the list
        // is read again when one of them connected.
        if (device is null && await TryWifiAsync(ct).ConfigureAwait(false))
        {
            LastDevices = await _adb.DevicesAsync(ct).ConfigureAwait(false);
            device = Pick(LastDevices);
        }
        if (device is null)
        {
            var waiting = LastDevices.FirstOrDefault();
            if (waiting?.State == "unauthorized")
                Set(new LinkStatus(LinkPhase.Unauthorized, ViaWifi: waiting.IsTcp));
            else if (waiting?.State == "offline")
                Set(new LinkStatus(LinkPhase.Offline, ViaWifi: waiting.IsTcp, ViaInternet: Tailnet.IsTailnetAddress(waiting.Serial)));
            else
                Set(new LinkStatus(LinkPhase.NoDevice, ViaWifi: !string.IsNullOrWhiteSpace(_settings.WifiAddress),
                    ViaInternet: !string.IsNullOrWhiteSpace(_settings.TailnetAddress), Hint: FindHint()));
            await PauseAsync(2000, ct).ConfigureAwait(false);
            return;
        }

        var plainServer = AppPaths.FindServer();
        if (plainServer is null)
        {
            Set(new LinkStatus(LinkPhase.Failed, Detail: Lang.T("нет файла scrcpy-server рядом с программой", "the file scrcpy-server is missing next to the program")));
            await PauseAsync(10000, ct).ConfigureAwait(false);
            return;
        }
        var quietServer = _settings.QuietTyping && !_settings.QuietHelperFailed && !_plainHelperOnce ? AppPaths.FindQuietServer() : null;
        var internet = Tailnet.IsTailnetAddress(device.Serial);
        if (internet) Log.Info(Lang.T("Связь через интернет (Tailscale): ", "Connection over the internet (Tailscale): ") + device.Serial);

        Set(new LinkStatus(LinkPhase.Connecting, device.Serial, device.IsTcp, ViaInternet: internet));
        await SetClipboardNotesAsync(device.Serial, hide: true, timeoutMs: 5000).ConfigureAwait(false);
        ScrcpySession session;
        _restartRequested = false;
        try
        {
            session = await ScrcpySession.StartAsync(_adb, BuildOptions(device, quietServer ?? plainServer), ct).ConfigureAwait(false);
        }
        catch (SessionException ex)
        {
            Log.Warn(Lang.T("Сеанс не начался: ", "Session did not start: ") + ex.Message + (ex.Detail is null ? "" : "\n" + ex.Detail));
            if (quietServer is not null)
            {
                // The next round tries the usual helper at once.
                Log.Warn(Lang.T("Тихий помощник не запустился, пробую обычный: ", "The quiet helper did not start, trying the usual one: ") + ex.Message);
                _plainHelperOnce = true;
                return;
            }
            Set(new LinkStatus(LinkPhase.Failed, device.Serial, device.IsTcp, ex.Message, internet));
            await PauseAsync(5000, ct).ConfigureAwait(false);
            return;
        }

        if (_plainHelperOnce)
        {
            // The usual helper started where the quiet one had failed: the quiet one is left off.
            _plainHelperOnce = false;
            _settings.QuietHelperFailed = true;
            _settings.Save(AppPaths.SettingsFile);
            Log.Warn(Lang.T("Обычный помощник работает там, где тихий не смог: тихий выключен", "The usual helper works where the quiet one did not: quiet helper switched off"));
        }
        _session = session;
        _settings.LastSerial = device.Serial;
        _settings.Save(AppPaths.SettingsFile);
        session.BrandKnown += RememberBrand;
        if (session.Brand is { } brand) RememberBrand(brand);
        var started = Environment.TickCount64;
        try
        {
            SessionStarted?.Invoke(session);
            Set(new LinkStatus(LinkPhase.Streaming, session.DeviceName, device.IsTcp, ViaInternet: internet));
            await WatchSessionAsync(session, device, ct).ConfigureAwait(false);
        }
        finally
        {
            _session = null;
            if (quietServer is not null && session.Completion.IsCompleted && session.FrameCount == 0 && Environment.TickCount64 - started < 5000)
            {
                Log.Warn(Lang.T("Тихий помощник остановился сразу после запуска, пробую обычный", "The quiet helper stopped right after start, trying the usual one"));
                _plainHelperOnce = true;
            }
            try { await session.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) { Log.Error(Lang.T("Ошибка при завершении сеанса", "Error while ending the session"), ex); }
            SessionEnded?.Invoke(session);
        }
        if (ct.IsCancellationRequested) return;
        Set(new LinkStatus(LinkPhase.Reconnecting, session.DeviceName, device.IsTcp, ViaInternet: internet));
        await PauseAsync(1000, ct).ConfigureAwait(false);
    }
}
