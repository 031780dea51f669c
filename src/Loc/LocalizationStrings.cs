/*
 * Holds every UI string as a dictionary from a dotted key to an array of translations, read by
 * Localization.Get and Has. Get picks the array slot by casting Localization.Current to int, so
 * the entries in each array must follow the Language enum values: English, Spanish, Russian.
 * Several entries carry composite format placeholders such as {0} and {1}, which
 * Localization.Format fills with invariant-culture arguments. If a translation uses a placeholder
 * index beyond the supplied arguments, string.Format throws, and Format then returns the
 * unformatted text.
 */
using System.Collections.Generic;

namespace TopDown.Loc
{
    /// <summary>
    /// The translation table, as const data.
    /// Each key maps to an array with one slot per Language, indexed English=0 /
    /// Spanish=1 / Russian=2 (hence 3 entries per key).
    ///
    /// Missing translations are filled by English in Localization.Get(); an unknown key
    /// falls back to the key string itself.
    /// </summary>
    internal static class LocalizationStrings
    {
        /// <summary>
        /// Keys are grouped by screen under a dotted prefix, and upgrade keys pair a .title with a
        /// .desc. Get treats a null or empty slot, or an array shorter than the language index, as
        /// missing and uses slot 0 instead. For example, with Spanish active, Format("menu.souls",
        /// 12) reads "Almas: {0}" and returns "Almas: 12". Keys must be unique, because the
        /// collection initializer calls Add, which throws on a duplicate while the class is first
        /// initialized.
        /// </summary>
        public static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            // --- Main menu buttons & status lines ---
            { "menu.play",      new[] { "Play",        "Jugar",        "Играть"        } },
            { "menu.shop",      new[] { "Shop",        "Tienda",       "Магазин"       } },
            { "menu.quit",      new[] { "Quit",        "Salir",        "Выход"         } },
            { "menu.back",      new[] { "Back",        "Volver",       "Назад"         } },
            { "menu.shop_title",new[] { "SHOP",        "TIENDA",       "МАГАЗИН"       } },
            { "menu.souls",     new[] { "Souls: {0}",  "Almas: {0}",   "Души: {0}"     } },
            { "menu.language",  new[] { "Language: {0}","Idioma: {0}","Язык: {0}"    } },

            // --- Shop rows ---
            { "shop.extra_life",     new[] { "Extra Life +1   [{0} souls]   (x{1})", "Vida Extra +1   [{0} almas]   (x{1})", "Доп. жизнь +1   [{0} душ]   (x{1})" } },
            { "shop.extra_life_max", new[] { "Extra Life (MAX {0})", "Vida Extra (MAX {0})", "Доп. жизнь (МАКС {0})" } },

            // --- Reward screen ---
            { "reward.title",      new[] { "CHOOSE AN UPGRADE", "ELIGE UNA MEJORA", "ВЫБЕРИТЕ УЛУЧШЕНИЕ" } },
            { "reward.hint",       new[] { "A/D or ←/→ to choose  ·  Space / Y to confirm  ·  or use the mouse", "A/D o ←/→ para elegir  ·  Espacio / Y para confirmar  ·  o usa el ratón", "A/D или ←/→ — выбор  ·  Пробел / Y — подтвердить  ·  или мышью" } },
            { "card.level_suffix", new[] { "  (Lv. {0})", "  (Nv. {0})", "  (Ур. {0})" } },

            // --- Option cards: name (per title) & generic description ---
            { "upgrade.ExtraLife.title",      new[] { "Extra Life",       "Vida Extra",            "Доп. жизнь" } },
            { "upgrade.ExtraLife.desc",       new[] { "Increase your max health by 1 and heal.", "Aumenta tu vida máxima en 1 y cúrate.", "Увеличивает макс. здоровье на 1 и лечит." } },
            { "upgrade.Heal.title",           new[] { "Heal",             "Curación",              "Лечение" } },
            { "upgrade.Heal.desc",            new[] { "Recover 1 life.",  "Recupera 1 vida.",      "Восстанавливает 1 жизнь." } },
            { "upgrade.MoveSpeed.title",      new[] { "Light Feet",       "Pies Ligeros",          "Лёгкая поступь" } },
            { "upgrade.MoveSpeed.desc",       new[] { "+{0}% movement speed.", "+{0}% de velocidad de movimiento.", "+{0}% к скорости передвижения." } },
            { "upgrade.ParryWindow.title",    new[] { "Steel Reflexes",   "Reflejos de Acero",     "Стальные рефлексы" } },
            { "upgrade.ParryWindow.desc",     new[] { "+{0}s perfect parry window.", "+{0}s de ventana de parry perfecto.", "+{0}с к окну идеального парирования." } },
            { "upgrade.DodgeWindow.title",    new[] { "Premonition",      "Premonición",           "Предчувствие" } },
            { "upgrade.DodgeWindow.desc",     new[] { "+{0}s perfect dodge (counter) window.", "+{0}s de ventana de esquiva perfecta (counter).", "+{0}с к окну идеального уклонения (контратака)." } },
            { "upgrade.DodgeCooldown.title",  new[] { "Swift Wind",       "Viento Veloz",          "Быстрый ветер" } },
            { "upgrade.DodgeCooldown.desc",   new[] { "-{0}s dodge cooldown.", "-{0}s de enfriamiento de esquiva.", "-{0}с к перезарядке уклонения." } },
            { "upgrade.SoulMagnet.title",     new[] { "Soul Magnet",      "Imán de Almas",         "Магнит душ" } },
            { "upgrade.SoulMagnet.desc",      new[] { "+{0}% soul pickup radius.", "+{0}% de radio de recogida de almas.", "+{0}% к радиусу притяжения душ." } },
            { "upgrade.Determination.title",  new[] { "Determination",    "Determinación",         "Решимость" } },
            { "upgrade.Determination.desc",   new[] { "Keep {0}% of your combo when hit.", "Conservas el {0}% del combo al ser golpeado.", "Сохраняет {0}% комбо при получении удара." } },
            { "upgrade.CounterBurningGround.title", new[] { "Burning Ground", "Suelo Ardiente",      "Горящая земля" } },
            { "upgrade.CounterBurningGround.desc",  new[] { "Counter kills leave a patch of fire that burns enemies.", "Los counter kills dejan una zona en llamas que quema a los enemigos.", "Убийства контратакой оставляют огонь, обжигающий врагов." } },
            { "upgrade.ParryRiposte.title",   new[] { "Riposte",          "Riposte",               "Рипост" } },
            { "upgrade.ParryRiposte.desc",    new[] { "Perfect parries deal {0} damage back to the attacker.", "El parry perfecto devuelve {0} de daño al atacante.", "Идеальное парирование наносит {0} урона атакующему." } },
            { "upgrade.CounterChain.title",   new[] { "Chain Counter",    "Counter en Cadena",     "Цепная контратака" } },
            { "upgrade.CounterChain.desc",    new[] { "Your counter chains to {0} extra enemy.", "Tu counter encadena a {0} enemigo extra.", "Контратака перекидывается ещё на {0} врага." } },
            { "upgrade.SlowMoMaster.title",   new[] { "Witch Time",       "Tiempo Bruja",          "Ведьмино время" } },
            { "upgrade.SlowMoMaster.desc",    new[] { "+{0}s of slow motion on every counter.", "+{0}s de slow-mo al hacer un counter.", "+{0}с замедления времени при контратаке." } },

            // --- Card chrome ---
            { "card.evo",     new[] { "EVO", "EVO", "ЭВО" } },
            { "hud.level",    new[] { "Lv.", "Nv.", "Ур." } },

            // --- High scores (main menu) ---
            { "menu.scores",  new[] { "Scores", "Puntajes", "Рекорды" } },
            { "scores.title", new[] { "HIGH SCORES", "PUNTAJES", "РЕКОРДЫ" } },
            { "scores.rank",  new[] { "RANK", "RANGO", "МЕСТО" } },
            { "scores.name",  new[] { "NAME", "NOMBRE", "ИМЯ" } },
            { "scores.score", new[] { "SCORE", "PUNTAJE", "ОЧКИ" } },

            // --- Game over ---
            { "gameover.title",      new[] { "GAME OVER", "FIN DEL JUEGO", "ИГРА ОКОНЧЕНА" } },
            { "gameover.score",      new[] { "SCORE: {0}", "PUNTAJE: {0}", "ОЧКИ: {0}" } },
            { "gameover.new_high",   new[] { "NEW HIGH SCORE!", "¡NUEVO RÉCORD!", "НОВЫЙ РЕКОРД!" } },
            { "gameover.enter_hint", new[] { "←/→ change slot  ·  ↑/↓ change letter  ·  Y / Enter to confirm  ·  or type A-Z", "←/→ casilla  ·  ↑/↓ letra  ·  Y / Enter para confirmar  ·  o escribe A-Z", "←/→ слот  ·  ↑/↓ буква  ·  Y / Enter — подтвердить  ·  или введите A-Z" } },
            { "gameover.restart",    new[] { "Y / Enter to restart  ·  Esc / B for menu", "Y / Enter para reiniciar  ·  Esc / B para menú", "Y / Enter — заново  ·  Esc / B — в меню" } },
        };
    }
}
