/*
 * Resolves display text for the launcher's UI from two static tables keyed by identifiers, one
 * Russian and one English, chosen on each call by CurrentLanguage. Get looks in the active table,
 * then in the Russian table, and finally hands back the key itself, so a missing key still yields
 * text rather than null. TranslateServerValue is a separate path that turns a small fixed set of
 * Russian status words sent by the server into English for display. CurrentLanguage is the only
 * shared state. Changing it affects only later calls, and strings already returned keep the
 * language they were fetched in.
 */
using System.Collections.Generic;

namespace WebHandler
{
    /// <summary>Local localisation by current language.</summary>
    public static class Loc
    {
        /// <summary>
        /// Read on every Get and TranslateServerValue call and compared with ==, so the match is
        /// exact and case-sensitive. Get switches to English only for exactly "en"; "EN", "en-US"
        /// or null all use the Russian table. TranslateServerValue leaves server words alone only
        /// for exactly "ru", so any other value, null included, translates them. With "en" or "ru"
        /// the two methods agree on the language; with any other value they do not.
        /// </summary>
        public static string CurrentLanguage { get; set; } = "ru";

        /// <summary>Server returns Russian status strings ("Активен" etc). When EN is active, translate to English for display.</summary>
        private static readonly Dictionary<string, string> ServerValueMap = new Dictionary<string, string>
        {
            { "Активен", "Active" },
            { "Забанен",  "Banned" },
            { "Неизвестно", "Unknown" },
            { "Навсегда", "Permanently" }
        };

        /// <summary>
        /// Returns the server's text in the current UI language and passes through anything it
        /// cannot map. For example, with CurrentLanguage "en", "Забанен" becomes "Banned" and
        /// "Навсегда" becomes "Permanently", while a value the map does not list, such as a date
        /// string, comes back unchanged.
        /// </summary>
        public static string TranslateServerValue(string serverValue)
        {
            // The null/whitespace check runs before the dictionary lookup, so the map is never
            // queried with a null key, which would throw; null, empty and blank input is returned
            // exactly as given. In Russian mode no mapping is needed because the map's keys are
            // already the Russian words.
            if (string.IsNullOrWhiteSpace(serverValue) || CurrentLanguage == "ru")
                return serverValue;
            // The lookup uses the dictionary's default ordinal, case-sensitive comparer and does
            // no trimming. So "Активен " with a trailing space, or "активен" in lower case, misses
            // and is returned untranslated. To cover a new server status, add its exact Russian
            // spelling and the English text to ServerValueMap.
            return ServerValueMap.TryGetValue(serverValue, out string translated) ? translated : serverValue;
        }

        /// <summary>
        /// Returns the raw table entry without formatting, so entries containing {0}, {0:0.0} or
        /// {0:N1} still need string.Format afterwards. For example, Get("play_play") gives "PLAY"
        /// when CurrentLanguage is "en" and "ИГРАТЬ" otherwise. A null key throws
        /// ArgumentNullException from the dictionary lookup, because unlike TranslateServerValue
        /// this method has no guard.
        /// </summary>
        public static string Get(string key)
        {
            // The table is picked again on each call, so a language switch takes effect on the
            // next lookup with nothing to rebuild or reload here.
            var dict = CurrentLanguage == "en" ? EnStrings : RuStrings;
            // A key that is present with an empty value counts as found and returns the empty
            // string; only an absent key reaches the Russian fallback. When Russian is already
            // active, the fallback repeats the same lookup in the same table, so for that language
            // the order is effectively table, then key.
            if (dict.TryGetValue(key, out string value))
                return value;
            // Fallback to Russian when EN is empty/missing.
            if (RuStrings.TryGetValue(key, out string ruValue))
                return ruValue;
            // The key is returned as the text, so a missing entry appears on screen as its
            // identifier, for example "foo_label", instead of an empty label or an exception. A
            // key present only in EnStrings also ends up here while Russian is active, because the
            // fallback consults RuStrings alone.
            return key;
        }

        #region RU
        /// <summary>
        /// This Russian table is chosen for any language other than exactly "en" and is the
        /// fallback for English, so its entries are the last stop before the bare key. It is built
        /// by a collection initializer that calls Add. A duplicated key would therefore throw while
        /// the static fields initialise, and Loc would then fail with TypeInitializationException
        /// on first use, taking every member down with it. readonly fixes only the reference; the
        /// dictionary's contents can still change at run time. Values may contain \n line breaks
        /// and composite-format placeholders such as {0}, {1} and {2}.
        /// </summary>
        public static readonly Dictionary<string, string> RuStrings = new Dictionary<string, string>
        {
            // Login Page
            { "login_username_label", "Логин или почта" },
            { "login_username_placeholder", "Логин или почта" },
            { "login_password_label", "Пароль" },
            { "login_remember", "Запомнить" },
            { "login_button", "ВОЙТИ" },
            { "login_register", "Регистрация" },
            { "login_forgot_password", "Забыли пароль ?" },
            { "login_no_response", "Нет ответа от сервера (сеть, SSL, неверный URL). Задайте LauncherAPIUrl в WebHandler/Config.cs и пересоберите." },
            { "login_bad_json", "Ответ сервера не JSON (ошибка PHP или не тот URL)." },
            { "login_wrong_credentials", "Неверный логин или пароль." },
            { "login_error_prefix", "Ошибка: " },
            { "login_language", "Язык / Language" },

            // Main Page
            { "main_expansions", "ДОПОЛНЕНИЯ" },
            { "main_site", "САЙТ" },
            { "main_community", "СООБЩЕСТВО" },
            { "main_voting", "ГОЛОСОВАНИЕ" },
            { "main_latest_news", "ПОСЛЕДНИЕ НОВОСТИ" },
            { "main_no_news", "Нет новостей для этого дополнения." },

            // Community Page
            { "community_forum", "Форум" },
            { "community_vkontakte", "ВКонтакте" },
            { "copied", "Скопировано!" },

            // User Page
            { "user_account_details", "ДЕТАЛИ УЧЕТНОЙ ЗАПИСИ" },
            { "user_logout", "Выйти" },
            { "user_account_status", "Статус аккаунта" },
            { "user_bonuses_prefix", "Бонусов: " },
            { "user_bonuses_none", "Бонусов: —" },
            { "user_characters_list", "СПИСОК ПЕРСОНАЖЕЙ" },
            { "user_characters_loading", "Получение списка персонажей.." },
            { "user_characters_none", "Нет персонажей" },
            { "user_characters_error", "Не удалось обновить" },
            { "user_logout_title", "Выйти" },
            { "user_logout_confirm", "Вы уверены?" },
            { "user_registration_prefix", "Регистрация: " },

            // Play Page
            { "play_choose_folder", "Выберите папку" },
            { "play_choose_folder_info", "Выберите папку с игрой или папку, куда будет установлена игра целиком." },
            { "play_install_game", "Установить игру" },
            { "play_install_info", "В выбранной папке нет клиента игры, хотите скачать игру?." },
            { "play_play", "ИГРАТЬ" },
            { "play_ready_info", "Клиент игры обновлен, можно играть!" },
            { "play_update", "ОБНОВИТЬ" },
            { "play_updating", "ОБНОВЛЕНИЕ" },
            { "play_launching", "ЗАПУСК" },
            { "play_launching_info", "Запуск клиента..." },
            { "play_downloading", "Скачивание игры" },
            { "play_choose_lang", "ВЫБЕРИТЕ ЯЗЫК" },
            { "play_choose_world", "ВЫБЕРИТЕ МИР" },
            { "play_world_ic", "Ледяная Корона" },
            { "play_world_dr", "Драконий Погост" },

            // Expansion tooltip
            { "expansion_tooltip_label", "Дополнение" },
            { "expansion_tooltip_hint", "Нажмите, чтобы переключить дополнение" },

            // Notifications
            { "notifications_zero", "Нет уведомлений" },
            { "notifications_some", "уведомлений" },

            // Voting
            { "voting_title", "ГОЛОСОВАНИЕ ЗА СЕРВЕР" },
            { "voting_check_period", "MMORATING начисляется сразу после голоса. MMOTOP проверяется примерно раз в 10 минут." },
            { "voting_col_platform", "Площадка" },
            { "voting_col_status", "Статус" },
            { "voting_col_reward", "Награда" },
            { "voting_col_cooldown", "До повторного" },
            { "voting_status_none", "Не проголосовано" },
            { "voting_status_pending", "Обрабатывается" },
            { "voting_status_counted", "Засчитано" },
            { "voting_reward_received", "За голосование вы получили:" },
            { "voting_reward_pending", "Ожидает обработки" },
            { "voting_points_short", "очков" },
            { "voting_button", "Голосовать" },
            { "voting_button_processing", "Обрабатывается..." },
            { "voting_button_voted", "Проголосовано" },
            { "voting_no_platforms", "Нет доступных площадок для голосования." },
            { "voting_loading", "Загрузка..." },
            { "voting_disabled", "Голосование сейчас недоступно." },
            { "voting_server_picker", "Выберите сервер, куда начислится награда за ваш голос:" },

            // Misc
            { "play_settings_reset", "Внутриигровые настройки сброшены." },
            { "play_folder_not_found", "Папка игры не найдена." },
            { "play_choose_folder_dialog", "Выберите папку с игрой: " },
            { "play_choose_folder_for_expansion", "Выберите папку с игрой для этого дополнения." },
            { "menu_choose_folder", "Выбрать папку с игрой" },
            { "menu_reset_settings", "Сбросить внутриигровые настройки" },
            { "menu_check_update", "Проверка и обновление" },
            { "menu_delete_game", "Удалить игру" },
            { "menu_open_explorer", "Открыть в проводнике" },
            { "menu_clear_data_memory", "Очистить память" },
            { "data_clear_title", "Очистка папки Data" },
            { "data_clear_confirm", "Лаунчер сравнит файлы в папке Data с официальным списком с сервера.\n\nВсе файлы в Data (и во вложенных папках), которых нет в этом списке, будут удалены. Обычно это старый кэш и лишние данные. Сохранённые персонажи и настройки на сервере не затрагиваются.\n\nПродолжить?" },
            { "data_clear_working", "Получение списка файлов и очистка.." },
            { "data_clear_done", "Готово. Удалено лишних файлов: {0}." },
            { "data_clear_partial", "Удалено файлов: {0}. Не удалось удалить: {1}." },
            { "data_clear_data_missing", "Папка Data не найдена в выбранной папке игры." },
            { "delete_game_title", "Удалить игру" },
            { "delete_game_confirm", "Вы действительно хотите удалить {0}?\n\nПосле удаления папка будет недоступна для запуска." },

            // Download
            { "dl_getting_files", "Получение списка файлов.." },
            { "dl_files_list_check", "Проверка: {0}%" },
            { "dl_files_list_fetch_mb", "Загружено: {0:0.0} МБ" },
            { "dl_preparing", "Подготовка к обновлению.." },
            { "dl_preparing_skipped", "Подготовка к обновлению.. (пропущено занятых файлов: {0})" },
            { "dl_files_list_error", "Не удалось получить список файлов с сервера (files_list). Проверьте API для этого дополнения или обратитесь к администратору." },
            { "dl_files_list_empty", "Сервер вернул пустой список файлов дополнения. Обновление остановлено, чтобы не пометить клиент как актуальный." },
            { "dl_unsafe_paths", "Список файлов содержит некорректные пути ({0}). Обновление ограничено файлами текущего дополнения." },
            { "dl_error_download_prefix", "Ошибка при скачивании: " },
            { "dl_error_download_generic", "Ошибка при скачивании файла." },
            { "dl_retry_network", "Проблема с сетью, повторная попытка {0}/{1}…" },
            { "dl_error_dns", "Не удалось определить адрес сервера обновлений (DNS). Сервер доступен — проблема в DNS вашего интернет-подключения. Попробуйте: сменить DNS на 1.1.1.1 или 8.8.8.8, перезагрузить роутер, отключить VPN/прокси, либо запустить: ipconfig /flushdns" },
            { "dl_error_start", "Не удалось начать загрузку: " },
            { "dl_error_access", "Ошибка: нет доступа к файлу {0}{1}.{2} Запустите лаунчер от имени администратора или выберите другую папку." },
            { "dl_error_write", "Ошибка записи файла {0}{1}.{2}" },
            { "dl_speed_prefix", "Скорость: " },
            { "dl_speed_suffix", "Мбит/с" },
            { "dl_eta_computing", "оценка времени…" },
            { "dl_eta_prefix_ru", "Осталось примерно: " },
            { "data_autoclean_caption", "ОЧИСТКА КЭША" },
            { "data_autoclean_freed", "Освобождено: {0:N1} МБ" },
            { "data_autoclean_count", "Файлы: {0} / {1}" },

            // Settings Page
            { "settings_title", "ОБЩИЕ НАСТРОЙКИ" },
            { "settings_notifications", "Включить всплывающие уведомления" },
            { "settings_notif_never", "Никогда не закрывать всплывающие окна" },
            { "settings_notif_5s", "Закройте всплывающие окна через 5 секунд" },
            { "settings_notif_10s", "Закройте всплывающие окна через 10 секунд" },
            { "settings_notif_20s", "Закройте всплывающие окна через 20 секунд" },
            { "settings_notif_30s", "Закройте всплывающие окна через 30 секунд" },
            { "settings_notif_40s", "Закройте всплывающие окна через 40 секунд" },
            { "settings_notif_50s", "Закройте всплывающие окна через 50 секунд" },
            { "settings_notif_60s", "Закройте всплывающие окна через 60 секунд" },
            { "settings_startup", "Запускать лаунчер вместе с Windows" },
            { "settings_startup_tray", "Запуск лаунчера свернут в системный трей" },
            { "settings_close_label", "ПРИ НАЖАТИИ КНОПКИ [X]" },
            { "settings_close_tray", "Свернуть лаунчер в системный трей" },
            { "settings_close_exit", "Закрыть лаунчер" },
            { "settings_play_label", "При запуске игры" },
            { "settings_play_keep", "Не закрывать лаунчер" },
            { "settings_play_minimize", "Свернуть лаунчер" },
            { "settings_play_tray", "Свернуть лаунчер в системный трей" },
            { "settings_play_exit", "Закрыть лаунчер" },
            { "settings_language_label", "ЯЗЫК ЛАУНЧЕРА" },

            // Common
            { "confirm_ok", "ОК" },
            { "confirm_cancel", "ОТМЕНА" },
            { "confirm_chars", "Символов" },

            // Exception report
            { "exception_report_title", "Сообщить об этой ошибке разработчикам?" },
        };
        #endregion

        #region EN
        /// <summary>
        /// This English table is consulted only when CurrentLanguage is exactly "en"; a key left
        /// out here falls back to the Russian text rather than to the key name. The duplicate-key
        /// rule described for RuStrings applies here too. Placeholders should keep the indexes and
        /// format specifiers of the Russian entry with the same key, for example {0}{1}.{2} in
        /// dl_error_access, so one set of format arguments fits either language. As an example,
        /// "{0:0.0}" formats 3.456 as 3.5, using the current culture's decimal separator.
        /// </summary>
        public static readonly Dictionary<string, string> EnStrings = new Dictionary<string, string>
        {
            // Login Page
            { "login_username_label", "Login or email" },
            { "login_username_placeholder", "Login or email" },
            { "login_password_label", "Password" },
            { "login_remember", "Remember me" },
            { "login_button", "LOG IN" },
            { "login_register", "Register" },
            { "login_forgot_password", "Forgot password?" },
            { "login_no_response", "No response from server (network, SSL, wrong URL). Set LauncherAPIUrl in WebHandler/Config.cs and rebuild." },
            { "login_bad_json", "Server response is not JSON (PHP error or wrong URL)." },
            { "login_wrong_credentials", "Invalid login or password." },
            { "login_error_prefix", "Error: " },
            { "login_language", "Language" },

            // Main Page
            { "main_expansions", "EXPANSIONS" },
            { "main_site", "WEBSITE" },
            { "main_community", "COMMUNITY" },
            { "main_voting", "VOTING" },
            { "main_latest_news", "LATEST NEWS" },
            { "main_no_news", "No news for this expansion." },

            // Community Page
            { "community_forum", "Forum" },
            { "community_vkontakte", "VKontakte" },
            { "copied", "Copied!" },

            // User Page
            { "user_account_details", "ACCOUNT DETAILS" },
            { "user_logout", "Log out" },
            { "user_account_status", "Account status" },
            { "user_bonuses_prefix", "Bonuses: " },
            { "user_bonuses_none", "Bonuses: —" },
            { "user_characters_list", "CHARACTER LIST" },
            { "user_characters_loading", "Loading character list.." },
            { "user_characters_none", "No characters" },
            { "user_characters_error", "Failed to update" },
            { "user_logout_title", "Log out" },
            { "user_logout_confirm", "Are you sure?" },
            { "user_registration_prefix", "Registered: " },

            // Play Page
            { "play_choose_folder", "Choose folder" },
            { "play_choose_folder_info", "Select a game folder or a folder where the game will be installed." },
            { "play_install_game", "Install game" },
            { "play_install_info", "No game client found in this folder. Download the game?" },
            { "play_play", "PLAY" },
            { "play_ready_info", "Game client is up to date, ready to play!" },
            { "play_update", "UPDATE" },
            { "play_updating", "UPDATING" },
            { "play_launching", "LAUNCHING" },
            { "play_launching_info", "Launching client..." },
            { "play_downloading", "Downloading game" },
            { "play_choose_lang", "SELECT LANGUAGE" },
            { "play_choose_world", "SELECT WORLD" },
            { "play_world_ic", "Icecrown" },
            { "play_world_dr", "Dragonblight" },

            // Expansion tooltip
            { "expansion_tooltip_label", "Expansion" },
            { "expansion_tooltip_hint", "Click to switch the expansion" },

            // Notifications
            { "notifications_zero", "No notifications" },
            { "notifications_some", "notifications" },

            // Voting
            { "voting_title", "SERVER VOTING" },
            { "voting_check_period", "MMORATING is credited immediately after the vote. MMOTOP is checked about every 10 minutes." },
            { "voting_col_platform", "Platform" },
            { "voting_col_status", "Status" },
            { "voting_col_reward", "Reward" },
            { "voting_col_cooldown", "Cooldown" },
            { "voting_status_none", "Not voted" },
            { "voting_status_pending", "Processing" },
            { "voting_status_counted", "Counted" },
            { "voting_reward_received", "For voting you received:" },
            { "voting_reward_pending", "Awaiting processing" },
            { "voting_points_short", "points" },
            { "voting_button", "Vote" },
            { "voting_button_processing", "Processing..." },
            { "voting_button_voted", "Voted" },
            { "voting_no_platforms", "No voting platforms available." },
            { "voting_loading", "Loading..." },
            { "voting_disabled", "Voting is currently unavailable." },
            { "voting_server_picker", "Select the server where the voting reward will be credited:" },

            // Misc
            { "play_settings_reset", "In-game settings have been reset." },
            { "play_folder_not_found", "Game folder not found." },
            { "play_choose_folder_dialog", "Select game folder: " },
            { "play_choose_folder_for_expansion", "Select a game folder for this expansion." },
            { "menu_choose_folder", "Choose game folder" },
            { "menu_reset_settings", "Reset in-game settings" },
            { "menu_check_update", "Check for updates" },
            { "menu_delete_game", "Delete game" },
            { "menu_open_explorer", "Open in Explorer" },
            { "menu_clear_data_memory", "Clear cache (Data)" },
            { "data_clear_title", "Clean Data folder" },
            { "data_clear_confirm", "The launcher will compare files in your Data folder with the official list from the server.\n\nAny file inside Data (including subfolders) that is not on that list will be deleted. This is usually old cache and leftover files. Your characters and server-side data are not affected.\n\nContinue?" },
            { "data_clear_working", "Fetching file list and cleaning up.." },
            { "data_clear_done", "Done. Removed extra files: {0}." },
            { "data_clear_partial", "Removed files: {0}. Could not delete: {1}." },
            { "data_clear_data_missing", "Data folder was not found in the selected game directory." },
            { "delete_game_title", "Delete game" },
            { "delete_game_confirm", "Are you sure you want to delete {0}?\n\nThe folder will no longer be available for launching." },

            // Download
            { "dl_getting_files", "Getting file list.." },
            { "dl_files_list_check", "Check: {0}%" },
            { "dl_files_list_fetch_mb", "Downloaded: {0:0.0} MB" },
            { "dl_preparing", "Preparing update.." },
            { "dl_preparing_skipped", "Preparing update.. (skipped busy files: {0})" },
            { "dl_files_list_error", "Failed to get file list from server (files_list). Check API for this expansion or contact the administrator." },
            { "dl_files_list_empty", "The server returned an empty file list for this expansion. Update stopped so the client is not marked as up to date." },
            { "dl_unsafe_paths", "File list contains invalid paths ({0}). Update is limited to current expansion files." },
            { "dl_error_download_prefix", "Download error: " },
            { "dl_error_download_generic", "Error downloading file." },
            { "dl_retry_network", "Network problem, retrying {0}/{1}…" },
            { "dl_error_dns", "Couldn't resolve the update server address (DNS). The server is up — the problem is your connection's DNS. Try: switch DNS to 1.1.1.1 or 8.8.8.8, reboot your router, disable VPN/proxy, or run: ipconfig /flushdns" },
            { "dl_error_start", "Failed to start download: " },
            { "dl_error_access", "Error: no access to file {0}{1}.{2} Run the launcher as administrator or choose a different folder." },
            { "dl_error_write", "Error writing file {0}{1}.{2}" },
            { "dl_speed_prefix", "Speed: " },
            { "dl_speed_suffix", "Mbps" },
            { "dl_eta_computing", "estimating time…" },
            { "dl_eta_prefix_en", "Approximately: " },
            { "data_autoclean_caption", "CACHE CLEANUP" },
            { "data_autoclean_freed", "Freed: {0:N1} MB" },
            { "data_autoclean_count", "Files: {0} / {1}" },

            // Settings Page
            { "settings_title", "GENERAL SETTINGS" },
            { "settings_notifications", "Enable popup notifications" },
            { "settings_notif_never", "Never close popups" },
            { "settings_notif_5s", "Close popups after 5 seconds" },
            { "settings_notif_10s", "Close popups after 10 seconds" },
            { "settings_notif_20s", "Close popups after 20 seconds" },
            { "settings_notif_30s", "Close popups after 30 seconds" },
            { "settings_notif_40s", "Close popups after 40 seconds" },
            { "settings_notif_50s", "Close popups after 50 seconds" },
            { "settings_notif_60s", "Close popups after 60 seconds" },
            { "settings_startup", "Start launcher with Windows" },
            { "settings_startup_tray", "Start launcher minimized to system tray" },
            { "settings_close_label", "WHEN PRESSING [X] BUTTON" },
            { "settings_close_tray", "Minimize launcher to system tray" },
            { "settings_close_exit", "Close launcher" },
            { "settings_play_label", "When launching the game" },
            { "settings_play_keep", "Keep launcher open" },
            { "settings_play_minimize", "Minimize launcher" },
            { "settings_play_tray", "Minimize launcher to system tray" },
            { "settings_play_exit", "Close launcher" },
            { "settings_language_label", "LAUNCHER LANGUAGE" },

            // Common
            { "confirm_ok", "OK" },
            { "confirm_cancel", "CANCEL" },
            { "confirm_chars", "Characters" },

            // Exception report
            { "exception_report_title", "Report this error to the developers?" },
        };
        #endregion
    }
}
