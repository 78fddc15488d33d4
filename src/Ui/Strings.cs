/*
 * Holds every text the user reads as static members of one class, each fetched through Lang at the
 * moment it is read. Single texts call Lang.T with the Russian wording first and the English
 * second. The two step lists call Lang.Pick with four arrays in the order Russian, English,
 * Romanian, Ukrainian. Nearly every member is an expression-bodied property rather than a field,
 * so a language change shows up on the next read without rebuilding anything. Some texts are
 * prefixes ending in ": ", and some are templates with a {0} slot that the caller must fill.
 */
using ZenbeLix.Core;

namespace ZenbeLix.Ui;

// Everything the user can read, in one place.
public static class Strings
{
    /// <summary>
    /// The only compile-time constant here, so it is the same in every language. C# copies a const
    /// value into each place that reads it, so code built against an older value keeps that value
    /// until it is rebuilt.
    /// </summary>
    public const string AppTitle = "ZenbeLix";

    /// <summary>
    /// Tooltips for the toolbar buttons. The Back and Home texts name the mouse buttons and the Esc
    /// key as shortcuts, so if those bindings change, these texts must change with them.
    /// </summary>
    public static string TipBack => Lang.T("Назад (правая кнопка мыши, Esc)", "Back (right mouse button, Esc)");
    public static string TipHome => Lang.T("Домой (средняя кнопка мыши)", "Home (middle mouse button)");
    public static string TipRecents => Lang.T("Недавние приложения", "Recent apps");
    /// <summary>
    /// TipScreenOff and TipScreenOn form a toggle pair. The "off" text tells the user that the
    /// mirrored picture keeps running while the phone's own display is dark.
    /// </summary>
    public static string TipScreenOff => Lang.T("Погасить экран телефона, картинка здесь останется", "Turn the phone’s screen off, the picture stays here");
    public static string TipScreenOn => Lang.T("Включить экран телефона", "Turn the phone’s screen on");
    public static string TipShot => Lang.T("Снимок экрана", "Screenshot");
    public static string TipSettings => Lang.T("Настройки", "Settings");

    /// <summary>
    /// Status-card headlines. Each headline and its …Detail line are separate members, so a caller
    /// can put one headline over different details.
    /// </summary>
    public static string CardSearching => Lang.T("Ищу телефон…", "Looking for the phone…");
    public static string CardNoDevice => Lang.T("Подключите телефон кабелем", "Connect the phone with a cable");
    /// <summary>
    /// The quoted setting name in the Russian text must match the wording in the phone's menus, so
    /// edit it only together with HowSteps.
    /// </summary>
    public static string CardNoDeviceDetail => Lang.T("На телефоне должна быть включена «Отладка по USB».", "USB debugging must be on in the phone’s settings.");
    public static string CardHowButton => Lang.T("Как включить", "How to switch it on");
    /// <summary>
    /// CardUnauthorized and its detail cover the phone's allow prompt. Ticking the "always allow"
    /// box shown in the detail is what stops the prompt returning on every connection.
    /// </summary>
    public static string CardUnauthorized => Lang.T("Нажмите «Разрешить» на телефоне", "Tap Allow on the phone");
    public static string CardUnauthorizedDetail => Lang.T("Поставьте галочку «Всегда разрешать с этого компьютера».", "Tick “Always allow from this computer”.");
    /// <summary>
    /// Offline comes in a cable variant (this one), a Wi-Fi variant and an internet detail further
    /// down. All three ask the user for an action that the program cannot do by itself.
    /// </summary>
    public static string CardOffline => Lang.T("Телефон не отвечает", "The phone does not answer");
    public static string CardOfflineDetail => Lang.T("Отключите и снова подключите кабель.", "Unplug the cable and plug it in again.");
    public static string CardOfflineWifi => Lang.T("Телефон по Wi-Fi не отвечает", "The phone does not answer over Wi-Fi");
    public static string CardOfflineWifiDetail => Lang.T("Разблокируйте телефон и проверьте Wi-Fi. Или подключите кабель.", "Unlock the phone and check its Wi-Fi. Or connect the cable.");
    /// <summary>
    /// Used instead of CardNoDeviceDetail when the phone was expected over Wi-Fi. It warns that a
    /// phone restart needs one cable connection before going without the cable again.
    /// </summary>
    public static string CardNoDeviceWifiDetail => Lang.T("По Wi-Fi телефон не найден. После перезагрузки телефона кабель нужен один раз.", "The phone was not found over Wi-Fi. After the phone restarts, the cable is needed once.");
    /// <summary>
    /// The internet variant widens the Wi-Fi one: it adds Tailscale on both ends as a requirement
    /// and keeps the same one-cable-after-restart warning.
    /// </summary>
    public static string CardNoDeviceInternetDetail => Lang.T("Телефон не найден ни по Wi-Fi, ни через интернет. На телефоне и на компьютере должен быть включён Tailscale. После перезагрузки телефона кабель нужен один раз.", "The phone was found neither over Wi-Fi nor over the internet. Tailscale must be on, on the phone and on the computer. After the phone restarts, the cable is needed once.");
    public static string CardOfflineInternetDetail => Lang.T("Разблокируйте телефон, проверьте на нём интернет и Tailscale. Или подключите кабель.", "Unlock the phone and check its internet and Tailscale. Or connect the cable.");
    /// <summary>
    /// These three internet toasts cover the three combinations: a simpler picture only, a simpler
    /// picture with the sound kept on the phone, and the sound kept on the phone only.
    /// </summary>
    public static string ToastInternet => Lang.T("Связь через интернет: картинка проще, чтобы меньше тратить трафик", "Connected over the internet: a simpler picture to save data");
    public static string ToastInternetNoSound => Lang.T("Связь через интернет: картинка проще, звук остаётся на телефоне", "Connected over the internet: a simpler picture, and the sound stays on the phone");
    public static string ToastInternetOnlyNoSound => Lang.T("Связь через интернет: звук остаётся на телефоне", "Connected over the internet: the sound stays on the phone");
    public static string CardConnecting => Lang.T("Подключаюсь…", "Connecting…");
    public static string CardReconnecting => Lang.T("Связь прервалась, подключаюсь заново…", "The connection dropped, connecting again…");
    public static string CardFailed => Lang.T("Не получилось начать показ", "Could not start showing the phone");
    public static string CardTools => Lang.T("Программа установлена не полностью", "Some of the program’s files are missing");
    /// <summary>
    /// The macOS card comes with a copy button (CardCopyCommand) and a confirmation toast
    /// (ToastCommandCopied). The command text itself is not held in this class.
    /// </summary>
    public static string CardMacBlocked => Lang.T("macOS блокирует части программы", "macOS is blocking parts of the program");
    public static string CardMacBlockedDetail => Lang.T("Откройте «Терминал», вставьте команду (Cmd+V) и нажмите Enter. Дальше программа продолжит сама.", "Open Terminal, paste the command (Cmd+V) and press Enter. The program carries on by itself.");
    public static string CardCopyCommand => Lang.T("Скопировать команду", "Copy the command");
    public static string ToastCommandCopied => Lang.T("Команда скопирована", "Command copied");
    /// <summary>
    /// Card buttons. CardReconnect and MenuReconnect hold the same words but are separate members,
    /// so the card and the menu can be reworded independently.
    /// </summary>
    public static string CardRetry => Lang.T("Повторить", "Try again");
    public static string CardClose => Lang.T("Закрыть", "Close");
    public static string CardReconnect => Lang.T("Подключить заново", "Reconnect");

    /// <summary>
    /// Each read builds four new arrays and hands them to Lang.Pick, in the order Russian, English,
    /// Romanian, Ukrainian. Each array has five entries: three numbered steps, then a Xiaomi note
    /// and a Samsung note. Translations line up by position, so adding a step means adding it to
    /// all four arrays at the same index. In the last three arrays, step 1 also gives the Samsung
    /// and Xiaomi names for the build-number page; in Romanian, step 2 also gives Samsung's name
    /// for the setting.
    /// </summary>
    public static string[] HowSteps => Lang.Pick(new[]
    {
        "1. Настройки → О телефоне → 7 раз нажмите «Номер сборки».",
        "2. Настройки → Система → Для разработчиков → включите «Отладка по USB».",
        "3. Подключите кабель и нажмите «Разрешить» на телефоне.",
        "Xiaomi: включите ещё «Отладка по USB (настройки безопасности)».",
        "Samsung: сначала выключите Auto Blocker (Настройки → Безопасность и конфиденциальность → Автоблокировка), иначе отладка не включится.",
    }, new[]
    {
        "1. Settings → About phone → tap Build number 7 times. Samsung: Software information. Xiaomi: OS version.",
        "2. Settings → System → Developer options → switch on USB debugging.",
        "3. Connect the cable and tap Allow on the phone.",
        "Xiaomi: also switch on “USB debugging (Security settings)”.",
        "Samsung: first switch off Auto Blocker (Settings → Security and privacy → Auto Blocker), otherwise debugging stays off.",
    }, new[]
    {
        "1. Setări → Despre telefon → atingeți de 7 ori „Numărul versiunii”. Samsung: Informații software. Xiaomi: Versiune SO.",
        "2. Setări → Sistem → Opțiuni pentru dezvoltatori → activați „Remedierea erorilor prin USB” (Samsung: „Depanare USB”).",
        "3. Conectați cablul și atingeți „Permiteți” pe telefon.",
        "Xiaomi: activați și „Remedierea erorilor prin USB (Setări de securitate)”.",
        "Samsung: mai întâi dezactivați Auto Blocker (Setări → Securitate și confidențialitate → Auto Blocker), altfel depanarea nu pornește.",
    }, new[]
    {
        "1. Налаштування → Про телефон → 7 разів торкніться «Номер збірки». Samsung: Відомості про ПЗ. Xiaomi: Версія ОС.",
        "2. Налаштування → Система → Параметри розробника → увімкніть «Налагодження USB».",
        "3. Підключіть кабель і натисніть «Дозволити» на телефоні.",
        "Xiaomi: увімкніть також «Налагодження USB (параметри безпеки)».",
        "Samsung: спершу вимкніть Auto Blocker (Налаштування → Безпека та конфіденційність → Автоблокування), інакше налагодження не ввімкнеться.",
    });

    /// <summary>
    /// Card for a Samsung phone that is on the cable while USB debugging is off. Its detail warns
    /// that Auto Blocker can turn itself back on after 30 minutes, which is why SamsungSteps
    /// includes a step to switch off the automatic re-enable.
    /// </summary>
    public static string CardSamsungOnCable => Lang.T("Samsung подключён, но отладка по USB выключена", "Samsung connected, but USB debugging is off");
    public static string CardSamsungOnCableDetail => Lang.T("Обычно её выключает защита Auto Blocker. Она может сама включаться снова через 30 минут.", "Usually the Auto Blocker protection switches it off. It can switch itself back on after 30 minutes.");
    /// <summary>
    /// Detail for a phone that was known before and has now vanished. The wording is hedged ("may
    /// have") because the program cannot see Auto Blocker itself.
    /// </summary>
    public static string CardSamsungRememberedDetail => Lang.T("Samsung: возможно, снова включился Auto Blocker и выключил отладку по USB.", "Samsung: Auto Blocker may have come back on and switched USB debugging off.");
    public static string CardSamsungButton => Lang.T("Что сделать", "What to do");
    /// <summary>
    /// Same layout as HowSteps: four arrays, in the order Russian, English, Romanian, Ukrainian,
    /// each with four steps. The non-English arrays keep the English setting names in parentheses,
    /// so users whose phone menus are in English can still follow them. Step 2 refers to the
    /// 30-minute re-enable that CardSamsungOnCableDetail also mentions, so keep the two in
    /// agreement.
    /// </summary>
    public static string[] SamsungSteps => Lang.Pick(new[]
    {
        "1. Настройки → Безопасность и конфиденциальность → Автоблокировка (Security and privacy → Auto Blocker): выключите.",
        "2. Там же выключите «Включать автоматически» (Turn on automatically), если такой переключатель есть. Иначе через 30 минут защита включится снова.",
        "3. Настройки → Параметры разработчика (Developer options) → включите «Отладка по USB» (USB debugging).",
        "4. Если телефон спросит, нажмите «Разрешить».",
    }, new[]
    {
        "1. Settings → Security and privacy → Auto Blocker: switch it off.",
        "2. On the same page switch off “Turn on automatically”, if there is such a switch. Otherwise the protection comes back after 30 minutes.",
        "3. Settings → Developer options → switch on USB debugging.",
        "4. If the phone asks, tap Allow.",
    }, new[]
    {
        "1. Setări → Securitate și confidențialitate → Auto Blocker: dezactivați-l.",
        "2. Pe aceeași pagină dezactivați „Activare automată” (Turn on automatically), dacă există un astfel de comutator. Altfel protecția revine după 30 de minute.",
        "3. Setări → Opțiuni dezvoltator (Developer options) → activați „Depanare USB” (USB debugging).",
        "4. Dacă telefonul întreabă, atingeți „Permiteți”.",
    }, new[]
    {
        "1. Налаштування → Безпека та конфіденційність → Автоблокування (Auto Blocker): вимкніть.",
        "2. Там само вимкніть «Вмикати автоматично» (Turn on automatically), якщо такий перемикач є. Інакше за 30 хвилин захист увімкнеться знову.",
        "3. Налаштування → Параметри розробника (Developer options) → увімкніть «Налагодження USB» (USB debugging).",
        "4. Якщо телефон запитає, натисніть «Дозволити».",
    });

    /// <summary>
    /// Gives two causes for a black picture, because the phone being locked and an app blocking
    /// capture look the same from the computer's side.
    /// </summary>
    public static string ToastBlack => Lang.T("Чёрный экран: телефон заблокирован или приложение запрещает показ", "Black screen: the phone is locked, or the app on screen forbids showing itself");
    /// <summary>
    /// The Xiaomi advice here repeats the Xiaomi note in HowSteps, and adds a restart.
    /// </summary>
    public static string ToastInputRefused => Lang.T("Телефон не принимает нажатия. Xiaomi: включите «Отладка по USB (настройки безопасности)» и перезагрузите телефон", "The phone does not accept taps. Xiaomi: switch on “USB debugging (Security settings)” and restart the phone");
    /// <summary>
    /// Two success texts: one for the Pictures folder, and one for any other folder, which points
    /// the user to the menu entry MenuShots.
    /// </summary>
    public static string ToastShotSaved => Lang.T("Снимок сохранён в «Изображения»", "Screenshot saved to Pictures");
    public static string ToastShotSavedElsewhere => Lang.T("Снимок сохранён, папка в меню", "Screenshot saved, the folder is in the menu");
    public static string ToastShotFailed => Lang.T("Снимок не сохранился", "The screenshot was not saved");
    public static string ToastWifiWorking => Lang.T("Включаю связь без кабеля…", "Switching on the connection without a cable…");
    /// <summary>
    /// Ends with ": " so the caller can append what is being sent. Used alone, it reads as an
    /// unfinished sentence.
    /// </summary>
    public static string ToastSending => Lang.T("Отправляю на телефон: ", "Sending to the phone: ");
    public static string ToastCopied => Lang.T("Скопировано с телефона", "Copied from the phone");
    /// <summary>
    /// A bare noun, unlike the full sentences around it.
    /// </summary>
    public static string ScreenshotName => Lang.T("Экран", "Screen");

    /// <summary>
    /// The entry says both Wi-Fi and internet, because the same cable-free setup covers both, as
    /// the Dot and Diag texts for each show.
    /// </summary>
    public static string MenuWifi => Lang.T("Без кабеля (Wi-Fi, интернет)", "Without a cable (Wi-Fi, internet)");
    public static string MenuWifiForget => Lang.T("Забыть связь без кабеля", "Forget the connection without a cable");
    public static string MenuQuality => Lang.T("Качество", "Quality");
    /// <summary>
    /// The quality choices Auto, High and Economy appear to the user as Normal, High and Data
    /// saver. The member names differ from the words shown.
    /// </summary>
    public static string MenuQualityAuto => Lang.T("Обычное", "Normal");
    public static string MenuQualityHigh => Lang.T("Высокое", "High");
    public static string MenuQualityEconomy => Lang.T("Экономное", "Data saver");
    public static string MenuPhone => Lang.T("Телефон", "Phone");
    public static string MenuVolumeUp => Lang.T("Громкость +", "Volume +");
    public static string MenuVolumeDown => Lang.T("Громкость −", "Volume −");
    public static string MenuPower => Lang.T("Кнопка питания", "Power button");
    public static string MenuNotifications => Lang.T("Шторка уведомлений", "Notification panel");
    public static string MenuRotate => Lang.T("Повернуть экран", "Rotate the screen");
    public static string MenuTopmost => Lang.T("Поверх всех окон", "Always on top");
    /// <summary>
    /// Keeping the phone awake and turning its screen off are separate toggles, so the phone can
    /// stay awake with its display dark.
    /// </summary>
    public static string MenuKeepAwake => Lang.T("Не давать телефону уснуть", "Keep the phone awake");
    public static string MenuTurnScreenOff => Lang.T("Гасить экран телефона", "Turn the phone’s screen off");
    public static string MenuShowTouches => Lang.T("Показывать касания", "Show taps");
    public static string MenuClipboard => Lang.T("Общий буфер обмена", "Shared clipboard");
    public static string MenuQuietTyping => Lang.T("Скрывать заметки о вставке", "Hide the “pasted” notes");
    public static string MenuPhoneAudio => Lang.T("Звук телефона на компьютере", "Phone sound on the computer");
    /// <summary>
    /// A prefix ending in ": ". The caller appends the reason the phone sound did not start.
    /// </summary>
    public static string ToastAudioOff => Lang.T("Звук не включился: ", "The sound did not start: ");
    public static string MenuRightClick => Lang.T("Правая кнопка", "Right click");
    /// <summary>
    /// Not just a plain Lang.T call. When Lang.Current is "en", the result is "Language". Otherwise
    /// it is the text from Lang.T followed by " · Language", so the English word stays visible in
    /// every other language and a user who picked an unreadable language can still find this menu.
    /// </summary>
    public static string MenuLanguage => Lang.Current == "en" ? "Language" : Lang.T("Язык", "Language") + " · Language";
    public static string MenuLanguageAuto => Lang.T("Как в системе", "Same as the system");

    /// <summary>
    /// Four microphone tooltip states: off (offer to start), on (offer to stop), waiting for a
    /// phone, and starting. TipMicWaiting lists cable, Wi-Fi and Bluetooth as the ways the phone
    /// can be found.
    /// </summary>
    public static string TipMicOn => Lang.T("Включить микрофон телефона для компьютера", "Use the phone as the computer’s microphone");
    public static string TipMicOff => Lang.T("Выключить микрофон телефона", "Stop the phone microphone");
    public static string TipMicWaiting => Lang.T("Микрофон включится, когда найдётся телефон (кабель, Wi-Fi или Galvinex Mic по Bluetooth)", "The microphone starts when the phone is found (cable, Wi-Fi or Galvinex Mic over Bluetooth)");
    public static string TipMicStarting => Lang.T("Микрофон включается…", "The microphone is starting…");
    public static string MenuMic => Lang.T("Микрофон телефона", "Phone microphone");
    public static string MenuMicEnabled => Lang.T("Включён", "On");
    /// <summary>
    /// The two places the phone microphone's sound can go. The speakers option is described as a
    /// way to listen and check, not for calls.
    /// </summary>
    public static string MenuMicToVirtual => Lang.T("В виртуальный микрофон (Zoom, Discord и другие)", "Into the virtual microphone (Zoom, Discord and others)");
    public static string MenuMicToSpeakers => Lang.T("В колонки компьютера (проверить, послушать)", "To the computer’s speakers (to listen and check)");
    /// <summary>
    /// Three processing choices, each labelled by what it is for: normal, calls with less noise,
    /// and unprocessed for music.
    /// </summary>
    public static string MenuMicNormal => Lang.T("Обычный звук", "Normal sound");
    public static string MenuMicVoice => Lang.T("Для звонков: меньше шума", "For calls: less noise");
    public static string MenuMicRaw => Lang.T("Без обработки (музыка)", "Unprocessed (music)");
    public static string MenuMicDefault => Lang.T("Делать микрофоном Windows по умолчанию", "Make it the Windows default microphone");
    /// <summary>
    /// The +6 dB and +12 dB labels are about ×2 and ×4 in amplitude (20·log10 2 ≈ 6.02), so
    /// whatever applies the gain must use these same steps.
    /// </summary>
    public static string MenuMicGain0 => Lang.T("Громкость как есть", "Volume as it is");
    public static string MenuMicGain6 => Lang.T("Громче (+6 дБ)", "Louder (+6 dB)");
    public static string MenuMicGain12 => Lang.T("Ещё громче (+12 дБ)", "Even louder (+12 dB)");
    public static string MenuMicInstall => Lang.T("Установить виртуальный микрофон…", "Install the virtual microphone…");
    /// <summary>
    /// A prefix ending in ": ". The caller appends the installed virtual microphone's name.
    /// </summary>
    public static string MenuMicInstalled => Lang.T("Виртуальный микрофон: ", "Virtual microphone: ");
    /// <summary>
    /// Holds a {0} slot for the microphone name, so pass it through string.Format. Any literal
    /// brace added to this text must be doubled, or the formatting will throw.
    /// </summary>
    public static string ToastMicOnVirtual => Lang.T("Микрофон телефона включён. В Zoom, Discord и других программах выберите микрофон «{0}»", "The phone microphone is on. In Zoom, Discord and other programs choose the microphone “{0}”");
    /// <summary>
    /// Same {0} slot as ToastMicOnVirtual. It also warns that apps with a microphone chosen by hand
    /// ignore the system default.
    /// </summary>
    public static string ToastMicOnDefault => Lang.T("Микрофон телефона включён и стал микрофоном Windows по умолчанию. Если в Zoom или Discord микрофон выбран вручную, выберите там «{0}»", "The phone microphone is on and is now the Windows default microphone. If Zoom or Discord has a microphone chosen by hand, choose “{0}” there");
    public static string ToastMicOnSpeakers => Lang.T("Микрофон телефона звучит в колонках компьютера. Наушники уберут свист", "The phone microphone plays through the computer’s speakers. Headphones stop the whistling");
    public static string ToastMicOff => Lang.T("Микрофон телефона выключен", "The phone microphone is off");
    public static string ToastMicWaiting => Lang.T("Микрофон включится, когда подключится телефон: кабелем или через приложение Galvinex Mic (Bluetooth, Wi-Fi)", "The microphone starts when the phone connects: by cable or through the Galvinex Mic app (Bluetooth, Wi-Fi)");
    /// <summary>
    /// Template with {0} for the link. For example, string.Format(ToastMicVia, "Bluetooth") gives
    /// "Over Bluetooth." in English and "Через Bluetooth." in Russian; the final full stop is part
    /// of the template.
    /// </summary>
    public static string ToastMicVia => Lang.T("Через {0}.", "Over {0}.");
    /// <summary>
    /// Link modes: automatic over cable, Wi-Fi or Bluetooth, or Bluetooth only through the Galvinex
    /// Mic app.
    /// </summary>
    public static string MenuMicLinkAuto => Lang.T("Связь сама: кабель, Wi-Fi, Bluetooth", "Connect by itself: cable, Wi-Fi, Bluetooth");
    public static string MenuMicLinkBluetooth => Lang.T("Только Bluetooth (приложение Galvinex Mic)", "Bluetooth only (the Galvinex Mic app)");
    /// <summary>
    /// Two labels for one install entry: this one, and MenuMicInstallAppNeedsCable for when there
    /// is no cable, which tells the user to connect the cable first.
    /// </summary>
    public static string MenuMicInstallApp => Lang.T("Установить Galvinex Mic на телефон (для Bluetooth и Wi-Fi без кабеля)", "Install Galvinex Mic on phone (for Bluetooth and Wi-Fi without the cable)");
    public static string MenuMicInstallAppNeedsCable => Lang.T("Установить Galvinex Mic: сначала подключите телефон кабелем", "Install Galvinex Mic: first connect the phone with a cable");
    public static string ToastMicAppInstalling => Lang.T("Ставлю Galvinex Mic на телефон…", "Installing Galvinex Mic on the phone…");
    public static string ToastMicAppFailed => Lang.T("Galvinex Mic не установился, подробности в журнале", "Galvinex Mic was not installed, details in the log");
    /// <summary>
    /// Points to two phone-side causes of silence: the microphone access toggle and a call that
    /// holds the microphone.
    /// </summary>
    public static string ToastMicSilent => Lang.T("С телефона идёт тишина. Проверьте «Доступ к микрофону» в шторке телефона и не занят ли микрофон звонком", "Only silence comes from the phone. Check “Microphone access” in the phone’s quick settings, and whether a call is using the microphone");
    public static string CardMicNeeds => Lang.T("Нужен виртуальный микрофон", "A virtual microphone is needed");
    /// <summary>
    /// The Windows text describes the installer's two prompts in order. The macOS variant below
    /// instead opens a website and offers BlackHole as another choice, so the buttons below come in
    /// an install form and an open-site form.
    /// </summary>
    public static string CardMicNeedsDetail => Lang.T("Чтобы Zoom, Discord и другие программы слышали телефон, один раз установите бесплатный VB-CABLE от VB-Audio. Windows спросит разрешение дважды: «Да», затем «Установить».", "For Zoom, Discord and other programs to hear the phone, install the free VB-CABLE by VB-Audio once. Windows asks twice: Yes, then Install.");
    public static string CardMicNeedsDetailMac => Lang.T("Чтобы другие программы слышали телефон, один раз установите бесплатный VB-CABLE от VB-Audio (сайт откроется) или BlackHole. Потом снова нажмите на микрофон.", "For other programs to hear the phone, install the free VB-Cable by VB-Audio once (its site opens) or BlackHole. Then click the microphone again.");
    public static string CardMicInstall => Lang.T("Установить", "Install");
    public static string CardMicOpenSite => Lang.T("Открыть сайт", "Open the site");
    /// <summary>
    /// Fallback buttons on the card asking for a virtual microphone: play through the speakers for
    /// now, or don't start at all.
    /// </summary>
    public static string CardMicSpeakers => Lang.T("Пока слушать в колонках", "Listen on the speakers for now");
    public static string CardMicCancel => Lang.T("Не включать", "Don’t start");
    public static string CardMicInstalling => Lang.T("Установка виртуального микрофона", "Installing the virtual microphone");
    public static string CardMicFailed => Lang.T("Микрофон не включился", "The microphone did not start");
    public static string MenuRightBack => Lang.T("Назад", "Back");
    public static string MenuRightHome => Lang.T("Домой", "Home");
    public static string MenuReconnect => Lang.T("Подключить заново", "Reconnect");
    public static string MenuShots => Lang.T("Папка со снимками", "Screenshots folder");
    public static string MenuLog => Lang.T("Журнал", "Log");

    /// <summary>
    /// Texts for the connection check, in pairs of success and failure for each stage: service,
    /// phone, permission, helper and picture.
    /// </summary>
    public static string DiagTitle => Lang.T("Проверка связи", "Connection check");
    public static string DiagAdbOk => Lang.T("Служба связи запущена", "The connection service is running");
    public static string DiagAdbBad => Lang.T("Служба связи (adb) не запускается", "The connection service (adb) does not start");
    /// <summary>
    /// The phone stage has five outcomes rather than an Ok/Bad pair: cable, Wi-Fi, internet, not
    /// found, and a Samsung phone with debugging off.
    /// </summary>
    public static string DiagDeviceCable => Lang.T("Телефон найден, кабель", "Phone found, cable");
    public static string DiagDeviceWifi => Lang.T("Телефон найден, Wi-Fi", "Phone found, Wi-Fi");
    public static string DiagDeviceInternet => Lang.T("Телефон найден, интернет (Tailscale)", "Phone found, internet (Tailscale)");
    public static string DiagDeviceNone => Lang.T("Телефон не найден", "Phone not found");
    public static string DiagDeviceSamsungOff => Lang.T("Samsung на кабеле, отладка по USB выключена (Auto Blocker?)", "Samsung on the cable, USB debugging is off (Auto Blocker?)");
    public static string DiagAuthOk => Lang.T("Отладка разрешена", "Debugging allowed");
    public static string DiagAuthBad => Lang.T("Отладка не разрешена на телефоне", "Debugging not allowed on the phone");
    public static string DiagHelperOk => Lang.T("Помощник на телефоне работает", "The helper on the phone is running");
    public static string DiagHelperBad => Lang.T("Помощник на телефоне не запущен", "The helper on the phone is not running");
    public static string DiagVideoOk => Lang.T("Картинка идёт", "The picture is coming");
    public static string DiagVideoBad => Lang.T("Картинки нет", "No picture");

    /// <summary>
    /// Short tooltips for the status dot. Several repeat card wording in shorter form, such as
    /// DotOffline, which matches CardOffline word for word.
    /// </summary>
    public static string DotCable => Lang.T("Подключён кабелем", "Connected by cable");
    public static string DotWifi => Lang.T("Подключён по Wi-Fi", "Connected over Wi-Fi");
    public static string DotInternet => Lang.T("Подключён через интернет", "Connected over the internet");
    public static string DotNoDevice => Lang.T("Телефон не найден", "Phone not found");
    public static string DotUnauthorized => Lang.T("Ждёт разрешения на телефоне", "Waiting for permission on the phone");
    public static string DotOffline => Lang.T("Телефон не отвечает", "The phone does not answer");
    /// <summary>
    /// The only dot text that asks for a click. It reads "click to check", so it belongs with the
    /// connection-check texts above.
    /// </summary>
    public static string DotFailed => Lang.T("Сбой, нажмите для проверки", "Something failed, click to check");
    public static string DotToolsMissing => Lang.T("Не хватает файлов программы", "Program files are missing");
    public static string DotConnecting => Lang.T("Подключение…", "Connecting…");
}
