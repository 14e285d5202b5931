/*
 * Turns Spanish interface text into English or Portuguese at run time, looked up by the exact
 * Spanish string. Normalize and FromWindows each return one of three codes, Spn, Por or Eng, which
 * is the form T compares against the public Lang field. T reads Lang on every call, so assigning a
 * new code changes all later lookups but not strings already translated and shown. T looks the
 * Spanish text up in the static Map and picks the column that matches the current code, handing
 * back the Spanish text whenever no usable translation exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MuLauncher
{
    // Selector de idioma. Traduce textos exactos en español; el array es
    // { Eng, Por } y, si una casilla queda vacía, ese idioma cae a Español.
    internal static class L
    {
        /// <summary>
        /// Shared mutable language code that T reads on each call; with this default, text stays in
        /// Spanish until something assigns another code. T treats exactly "Spn" as Spanish and
        /// exactly "Por" as Portuguese, using ordinal, case-sensitive comparison, so "Eng", "spn"
        /// or any other value selects the English column.
        /// </summary>
        public static string Lang = "Spn";

        /// <summary>
        /// Derives a code from the current thread's UI culture, not from any saved value. Only the
        /// neutral language counts: es-MX and es-ES both give "es" and map to Spn, pt-BR and pt-PT
        /// give "pt" and map to Por, and any other language, for example fr-FR giving "fr", falls
        /// through to Eng.
        /// </summary>
        public static string FromWindows()
        {
            // Lower-cased with invariant rules so the exact comparisons below do not depend on the
            // user's culture casing rules.
            string c = System.Globalization.CultureInfo.CurrentUICulture
                .TwoLetterISOLanguageName.ToLowerInvariant();
            // Exact two-letter matches only, so a culture whose code is neither es nor pt,
            // including the invariant culture, ends up as Eng.
            if (c == "es") return "Spn";
            if (c == "pt") return "Por";
            return "Eng";
        }

        /// <summary>
        /// Maps a free-form language value onto the same three codes; the result is always Spn, Por
        /// or Eng. Its own outputs round-trip: "Spn" lowers to "spn" and matches "sp", "Por"
        /// matches "po", and "Eng" matches neither prefix and comes back as Eng.
        /// </summary>
        public static string Normalize(string lang)
        {
            // Only null or the empty string defer to the Windows language; a value made of spaces
            // passes this check, trims to empty, matches no prefix and returns Eng.
            if (string.IsNullOrEmpty(lang)) return FromWindows();
            // Trimming and invariant lower-casing let inputs such as " Spanish", "ES-mx" or "PT"
            // reach the prefix tests in a uniform form.
            string l = lang.Trim().ToLowerInvariant();
            // Prefix tests accept both language names and ISO codes: "spanish", "spn" and "es-ar"
            // give Spn, while "portuguese", "por" and "pt-br" give Por. Only the first two letters
            // matter, so any word sharing them, such as "sport", also lands on Spn.
            if (l.StartsWith("sp") || l.StartsWith("es")) return "Spn";
            if (l.StartsWith("po") || l.StartsWith("pt")) return "Por";
            // Anything unmatched, including "en", "fr" or an unknown word, becomes Eng rather than
            // failing.
            return "Eng";
        }

        /// <summary>
        /// Returns the text to show for a Spanish source string under the current Lang. The
        /// argument must be the exact key, including accents, punctuation, embedded \n and the
        /// double spaces before counters, because the dictionary compares ordinally and
        /// case-sensitively. For templates with {0}-style slots, translate the template first and
        /// format afterwards: T("Descargando {0}  ({1}/{2})") under Eng yields "Downloading {0}
        /// ({1}/{2})", which string.Format then fills; passing an already formatted string matches
        /// no key and comes back in Spanish.
        /// </summary>
        public static string T(string es)
        {
            // Spanish needs no lookup, and checking null here keeps TryGetValue from throwing
            // ArgumentNullException on a null key; a null argument is returned as null.
            if (Lang == "Spn" || es == null) return es;
            // Filled by TryGetValue; when the lookup fails it stays null and is never read.
            string[] row;
            // Text not in Map is returned unchanged, so a missing or mistyped entry shows the
            // Spanish original instead of raising an error.
            if (!Map.TryGetValue(es, out row)) return es;
            // Column choice mirrors Lang: only "Por" reads index 1, and every other non-Spanish
            // code reads index 0, so each row needs at least two elements or indexing throws
            // IndexOutOfRangeException.
            string v = (Lang == "Por") ? row[1] : row[0];
            // Both null and "" count as a blank cell. For example, a row { "Ready", "" } would
            // give back the Spanish key under Por, while under Eng it gives "Ready".
            return string.IsNullOrEmpty(v) ? es : v;
        }

        /// <summary>
        /// Built once at type initialization. Entries go through Add, so a repeated key would throw
        /// during that initialization and leave L unusable behind a TypeInitializationException;
        /// every Spanish key must therefore be unique. Keys are matched character for character
        /// against what callers pass to T, so rewording a key means changing each caller's literal
        /// as well. Each row is { English, Portuguese }; a translation may equal its key, as
        /// "Máquina virtual" does in Portuguese, and slots such as {0}, {1}, {2} should keep the
        /// same numbers in all three texts, since a slot number beyond the supplied arguments makes
        /// string.Format throw.
        /// </summary>
        private static readonly Dictionary<string, string[]> Map = new Dictionary<string, string[]> {
            { "Listo para jugar", new string[]{ "Ready to play", "Pronto para jogar" } },
            { "No se puede jugar desde una máquina virtual.", new string[]{ "You cannot play from a virtual machine.", "Não é possível jogar a partir de uma máquina virtual." } },
            { "Hay una actualización: se instalará al cerrar todos los juegos", new string[]{ "An update is ready: it will be installed when you close all games", "Há uma atualização: será instalada quando fechar todos os jogos" } },
            { "Actualización obligatoria", new string[]{ "Mandatory update", "Atualização obrigatória" } },
            { "Actualización obligatoria: tu versión tiene más de {0} días. Se cierran los juegos para instalarla.", new string[]{ "Mandatory update: your version is more than {0} days old. Your games are being closed to install it.", "Atualização obrigatória: a sua versão tem mais de {0} dias. Os jogos estão a ser fechados para instalá-la." } },
            { "Actualización obligatoria: se cierran los juegos para instalarla.", new string[]{ "Mandatory update: your games are being closed to install it.", "Atualização obrigatória: os jogos estão a ser fechados para instalá-la." } },
            { "Se cerraron los juegos para instalar una actualización obligatoria.", new string[]{ "Your games were closed to install a mandatory update.", "Os jogos foram fechados para instalar uma atualização obrigatória." } },
            { "Actualización instalada: ya puedes volver a jugar.", new string[]{ "Update installed: you can play again.", "Atualização instalada: já pode voltar a jogar." } },
            { "Hay una actualización", new string[]{ "An update is available", "Há uma atualização" } },
            { "Se cierran los juegos para instalarla", new string[]{ "Your games are being closed to install it", "Os jogos estão a ser fechados para instalá-la" } },
            { "Hay una actualización. Puedes seguir jugando con los juegos abiertos hasta el {0}; si abres o cierras alguno, se cerrarán todos para instalarla.", new string[]{ "An update is available. You can keep playing with the games you have open until {0}; if you open or close one, all of them will be closed to install it.", "Há uma atualização. Pode continuar a jogar com os jogos abertos até {0}; se abrir ou fechar algum, todos serão fechados para instalá-la." } },
            { "Hay una actualización. Puedes seguir jugando con los juegos abiertos; si abres o cierras alguno, se cerrarán todos para instalarla.", new string[]{ "An update is available. You can keep playing with the games you have open; if you open or close one, all of them will be closed to install it.", "Há uma atualização. Pode continuar a jogar com os jogos abertos; se abrir ou fechar algum, todos serão fechados para instalá-la." } },
            { "Hay una actualización: se cierran los juegos para instalarla y después vuelves a entrar.", new string[]{ "An update is available: your games are being closed to install it, then you can log in again.", "Há uma atualização: os jogos estão a ser fechados para instalá-la e depois pode voltar a entrar." } },
            { "Has cerrado un juego y hay una actualización: se cierran los demás para instalarla.", new string[]{ "You closed a game and an update is available: the others are being closed to install it.", "Fechou um jogo e há uma atualização: os outros estão a ser fechados para instalá-la." } },
            { "Se cerraron los juegos para instalar la actualización.", new string[]{ "Your games were closed to install the update.", "Os jogos foram fechados para instalar a atualização." } },
            { "Máquina virtual", new string[]{ "Virtual machine", "Máquina virtual" } },
            { "Servidor de parches no configurado", new string[]{ "Patch server not configured", "Servidor de atualizações não configurado" } },
            { "Conectando con el servidor de parches...", new string[]{ "Connecting to the patch server...", "Conectando ao servidor de atualizações..." } },
            { "Actualizando el launcher...", new string[]{ "Updating the launcher...", "Atualizando o launcher..." } },
            { "Nueva versión", new string[]{ "New version", "Nova versão" } },
            { "El launcher descargado está dañado", new string[]{ "The downloaded launcher is corrupted", "O launcher baixado está corrompido" } },
            { "El parche del servidor no tiene una firma válida.", new string[]{ "The server patch does not have a valid signature.", "A atualização do servidor não tem uma assinatura válida." } },
            { "Inténtalo de nuevo en unos minutos.", new string[]{ "Please try again in a few minutes.", "Tente novamente em alguns minutos." } },
            { "Este Play Game no es el que publica el servidor (o está modificado). Ciérralo y vuelve a abrirlo para que se actualice.", new string[]{ "This Play Game is not the one published by the server (or it has been modified). Close it and open it again so it updates.", "Este Play Game não é o publicado pelo servidor (ou foi modificado). Feche-o e abra novamente para que se atualize." } },
            { "La fecha u hora de tu PC no es correcta y el servidor no puede comprobar el antihack. Ajústala (Configuración de Windows > Hora e idioma > Sincronizar ahora) y vuelve a intentarlo.", new string[]{ "Your PC's date or time is wrong, so the server cannot verify the anti-cheat. Fix it (Windows Settings > Time & language > Sync now) and try again.", "A data ou hora do seu PC está errada e o servidor não consegue verificar o antihack. Ajuste-a (Configurações do Windows > Hora e idioma > Sincronizar agora) e tente novamente." } },
            { "Reparando el cliente...", new string[]{ "Repairing the client...", "Reparando o cliente..." } },
            { "Verificando archivos del cliente...", new string[]{ "Verifying client files...", "Verificando arquivos do cliente..." } },
            { "Verificando {0}  ({1}/{2})", new string[]{ "Verifying {0}  ({1}/{2})", "Verificando {0}  ({1}/{2})" } },
            { "Descargando actualizaciones...", new string[]{ "Downloading updates...", "Baixando atualizações..." } },
            { "{0} archivo(s)", new string[]{ "{0} file(s)", "{0} arquivo(s)" } },
            { "Descargando {0}  ({1}/{2})", new string[]{ "Downloading {0}  ({1}/{2})", "Baixando {0}  ({1}/{2})" } },
            { "{0} archivo(s) actualizados", new string[]{ "{0} file(s) updated", "{0} arquivo(s) atualizados" } },
            { "Todos los archivos están correctos", new string[]{ "All files are correct", "Todos os arquivos estão corretos" } },
            { "Cliente actualizado. ¡Listo para la batalla!", new string[]{ "Client updated. Ready for battle!", "Cliente atualizado. Pronto para a batalha!" } },
            { "Cliente al día. ¡Listo para la batalla!", new string[]{ "Client up to date. Ready for battle!", "Cliente em dia. Pronto para a batalha!" } },
            { "Todos los archivos verificados", new string[]{ "All files verified", "Todos os arquivos verificados" } },
            { "Cierra el juego para poder actualizar", new string[]{ "Close the game to update", "Feche o jogo para atualizar" } },
            { "No se pudo conectar con el servidor de parches", new string[]{ "Could not connect to the patch server", "Não foi possível conectar ao servidor de atualizações" } },
            { "Error al actualizar el cliente", new string[]{ "Error updating the client", "Erro ao atualizar o cliente" } },
            { "El archivo {0} está en uso. Cierra el juego y vuelve a intentarlo.", new string[]{ "The file {0} is in use. Close the game and try again.", "O arquivo {0} está em uso. Feche o jogo e tente novamente." } },
            { "Sin permiso para actualizar {0}. Ejecuta el launcher como administrador.", new string[]{ "No permission to update {0}. Run the launcher as administrator.", "Sem permissão para atualizar {0}. Execute o launcher como administrador." } },
            { "Archivo dañado al descargar: {0}", new string[]{ "File corrupted while downloading: {0}", "Arquivo corrompido ao baixar: {0}" } },
            { "Descarga incompleta ({0} de {1} bytes)", new string[]{ "Incomplete download ({0} of {1} bytes)", "Download incompleto ({0} de {1} bytes)" } },
            { "No se pudo descargar {0}", new string[]{ "Could not download {0}", "Não foi possível baixar {0}" } },
            { "Opciones guardadas", new string[]{ "Options saved", "Opções salvas" } },
            { "No se pudieron guardar: {0}", new string[]{ "Could not save: {0}", "Não foi possível salvar: {0}" } },
            { "No se encuentra {0}. Copia el launcher dentro de la carpeta del juego.", new string[]{ "{0} not found. Copy the launcher into the game folder.", "{0} não encontrado. Copie o launcher para a pasta do jogo." } },
            { "Launcher actualizado", new string[]{ "Launcher updated", "Launcher atualizado" } },
            { "Reiniciando...", new string[]{ "Restarting...", "Reiniciando..." } },
            { "Iniciando protección antihack...", new string[]{ "Starting anti-hack protection...", "Iniciando proteção antihack..." } },
            { "Abriendo el juego...", new string[]{ "Opening the game...", "Abrindo o jogo..." } },
            { "Espera a que termine la actualización", new string[]{ "Wait for the update to finish", "Aguarde o fim da atualização" } },
            { "El cliente debe actualizarse antes de jugar", new string[]{ "The client must be updated before playing", "O cliente precisa ser atualizado antes de jogar" } },
            { "Antihack activo", new string[]{ "Anti-hack active", "Antihack ativo" } },
            { "Abrir launcher", new string[]{ "Open launcher", "Abrir launcher" } },
            { "El antihack sigue activo mientras juegas. Para abrir otro juego, vuelve a pulsar {0}.", new string[]{ "The anti-hack stays active while you play. To open another game, click {0} again.", "O antihack continua ativo enquanto você joga. Para abrir outro jogo, clique de novo em {0}." } },
            { "Juego cerrado", new string[]{ "Game closed", "Jogo fechado" } },
            { "No se pudo cargar la interfaz avanzada ({0}).", new string[]{ "Could not load the advanced interface ({0}).", "Não foi possível carregar a interface avançada ({0})." } },
            { "No se encuentra el antihack ({0}). Usa REPARAR CLIENTE.", new string[]{ "Anti-hack not found ({0}). Use REPAIR CLIENT.", "Antihack não encontrado ({0}). Use REPARAR CLIENTE." } },
            { "El antihack no se pudo iniciar. Revisa tu antivirus.", new string[]{ "The anti-hack could not start. Check your antivirus.", "O antihack não pôde iniciar. Verifique seu antivírus." } },
            { "No se pudo iniciar el antihack: {0}", new string[]{ "Could not start the anti-hack: {0}", "Não foi possível iniciar o antihack: {0}" } },
            { "No se encuentra {0} en la carpeta del juego.", new string[]{ "{0} was not found in the game folder.", "{0} não foi encontrado na pasta do jogo." } },
            { "No se pudieron cargar las reglas del antihack.", new string[]{ "Could not load the anti-hack rules.", "Não foi possível carregar as regras do antihack." } },
            { "Se detectó un programa prohibido: {0}\nCiérralo para poder jugar.", new string[]{ "Forbidden program detected: {0}\nClose it to play.", "Programa proibido detectado: {0}\nFeche-o para poder jogar." } },
            { "MuOnline.win Antihack\n\nSe detectó un programa prohibido: {0}\nEl juego se ha cerrado.", new string[]{ "MuOnline.win Anti-hack\n\nForbidden program detected: {0}\nThe game has been closed.", "MuOnline.win Antihack\n\nPrograma proibido detectado: {0}\nO jogo foi fechado." } },
            { "Protección manipulada (vigilante cerrado)", new string[]{ "Protection tampered (watchdog closed)", "Proteção adulterada (vigia fechado)" } },
            { "Depurador conectado al juego", new string[]{ "Debugger attached to the game", "Depurador conectado ao jogo" } },
            { "DLL inyectada: {0}", new string[]{ "Injected DLL: {0}", "DLL injetada: {0}" } },
            { "Iniciando...", new string[]{ "Starting...", "Iniciando..." } },
            { "JUGAR", new string[]{ "PLAY", "JOGAR" } },
            { "REPARAR", new string[]{ "REPAIR", "REPARAR" } },
            { "Instalar Microsoft WebView2 para ver el launcher completo", new string[]{ "Install Microsoft WebView2 to see the full launcher", "Instale o Microsoft WebView2 para ver o launcher completo" } },
            { "Juego iniciado - antihack activo", new string[]{ "Game started - anti-hack active", "Jogo iniciado - antihack ativo" } },
            { "Error inesperado en el launcher:", new string[]{ "Unexpected launcher error:", "Erro inesperado no launcher:" } },
            { "Interfaz no incluida en el ejecutable", new string[]{ "Interface not included in the executable", "Interface não incluída no executável" } },
            { "Windows de 32 bits", new string[]{ "32-bit Windows", "Windows de 32 bits" } },
            { "Falta WebView2Loader", new string[]{ "WebView2Loader is missing", "WebView2Loader ausente" } },
            { "No se pudo cargar WebView2Loader", new string[]{ "Could not load WebView2Loader", "Não foi possível carregar o WebView2Loader" } },
            { "Microsoft WebView2 Runtime no está instalado", new string[]{ "Microsoft WebView2 Runtime is not installed", "O Microsoft WebView2 Runtime não está instalado" } },
            { "Falta el componente de seguridad del launcher (MomCore). Usa REPARAR CLIENTE.", new string[]{ "The launcher security component (MomCore) is missing. Use REPAIR CLIENT.", "Falta o componente de segurança do launcher (MomCore). Use REPARAR CLIENTE." } },
            { "Copiando {0}  ({1}/{2})", new string[]{ "Copying {0}  ({1}/{2})", "Copiando {0}  ({1}/{2})" } },
            { "Archivo del juego modificado: {0}", new string[]{ "Game file modified: {0}", "Arquivo do jogo modificado: {0}" } },
            { "Usa REPARAR CLIENTE en las opciones del launcher.", new string[]{ "Use REPAIR CLIENT in the launcher options.", "Use REPARAR CLIENTE nas opções do launcher." } },
            { "Otro programa tiene abierto {0} para modificarlo. Ciérralo y vuelve a intentarlo.", new string[]{ "Another program has {0} open to modify it. Close it and try again.", "Outro programa está com {0} aberto para modificá-lo. Feche-o e tente novamente." } },
            { "DLL ajena apartada de la carpeta del juego", new string[]{ "Foreign DLL moved out of the game folder", "DLL estranha retirada da pasta do jogo" } },
            { "DLL nueva en la carpeta del juego mientras se juega", new string[]{ "New DLL in the game folder during play", "DLL nova na pasta do jogo durante a partida" } },
            { "no se pudo apartar", new string[]{ "could not be moved", "não foi possível retirá-la" } }
        };
    }
}
