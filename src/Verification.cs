/*
 * Runs self-checks of the reader's formula wording, pointer and OCR target selection, speech
 * chunking, PCM playback and the online speech services, and writes each run's PASS, FAIL, SKIP or
 * INFO lines to a text file beside the executable. The synchronous Run methods execute in place.
 * The Create methods build WPF windows whose Loaded handler drives asynchronous checks against
 * real UI Automation elements, writes the report in a finally block and closes the window.
 * Assertions go through Check, which records a line and then throws on failure, so a run stops at
 * its first failing assertion and its catch appends an abort line. The shared helpers are reused
 * by several entry points, and image-based checks run only when a command-line flag is followed by
 * a file path.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.Wave;

namespace ScreenReaderTool;

/// <summary>
/// Entry points for the separate verification runs. Each run owns its own report list and its own
/// output file, so runs never share results.
/// </summary>
internal static class Verification
{
    /// <summary>
    /// Confirms that both embedded keys can be loaded, without writing any key value to the report.
    /// A failed Check throws, which the catch below turns into an extra FAIL line and exit code 1.
    /// </summary>
    internal static void RunPilotCheck()
    {
        var report = new List<string>();
        try
        {
            // The first key only has to be non-blank, while the second must start with a fixed
            // prefix. If the first check throws, the second is not evaluated.
            Check(!string.IsNullOrWhiteSpace(PilotElevenLabsKey.Load()), "ElevenLabs-pilotnøgle indlæses fra exe", report);
            Check(PilotOpenRouterKey.Load().StartsWith("sk-or-v1-", StringComparison.Ordinal), "OpenRouter-pilotnøgle indlæses fra exe", report);
        }
        catch
        {
            report.Add("FAIL: Pilotnøgler kunne ikke indlæses.");
            Environment.ExitCode = 1;
        }
        // Written after the try/catch, so the report file is produced whether the checks passed or
        // aborted.
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-pilot.txt"), report);
    }

    /// <summary>
    /// Builds a small window whose Loaded handler speaks one fixed Danish maths sentence through
    /// SpeechService. It uses the stored key, the configured voice and the "normal" speed, then
    /// records the outcome and closes itself.
    /// </summary>
    internal static Window CreateSpeechCheck()
    {
        var window = new Window
        {
            Title = "ElevenLabs · Lydkontrol",
            Width = 430,
            Height = 130,
            Content = new TextBlock { Text = "Kontrollerer ElevenLabs-oplæsning …", Margin = new Thickness(20) }
        };
        // The async handler catches everything itself, and the finally block closes the window
        // even when speaking fails. The window's lifetime is therefore bounded by one speech
        // attempt.
        window.Loaded += async (_, _) =>
        {
            var report = new List<string>();
            try
            {
                // The service is disposed at the end of the try block, before the report is
                // written in finally.
                using var speech = new SpeechService();
                await speech.SpeakAsync(
                    "Opgave 1. F af x er lig med tre gange x minus syv. Bestem F af to.",
                    SecretStore.LoadElevenLabsApiKey(),
                    ProgramSettings.Load().ElevenLabsVoiceId,
                    "normal");
                // Reaching this line means SpeakAsync returned without throwing. That is the whole
                // pass criterion; nothing about the audio itself is inspected.
                report.Add("PASS: ElevenLabs-tekst blev genereret, streamet og afspillet til slut uden API-/afspilningsfejl.");
            }
            catch (Exception)
            {
                // No exception text goes into the report, so nothing from the request or the
                // provider response ends up in the file.
                report.Add("FAIL: Kontrollen blev afbrudt; ingen elevdata eller providerfejl logges.");
            }
            finally
            {
                File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-speech.txt"), report);
                window.Close();
            }
        };
        return window;
    }

    /// <summary>
    /// Verifies formula-to-speech wording and the rule that rejects broad paragraphs. It also runs
    /// optional OCR checks on supplied page images, the synthetic spatial OCR cases and, when a
    /// recognizer exists, the menu OCR case. It blocks on async OCR calls because it is
    /// synchronous.
    /// </summary>
    internal static void RunReadingChecks()
    {
        var report = new List<string>();
        try
        {
            // Each pair is an input and its exact expected Danish reading. The last pair has to
            // come back unchanged, so ordinary prose with clock times and page numbers is not
            // rewritten as a formula. The coordinate case keeps the last number as digits, and any
            // change to number wording has to update these strings.
            foreach (var (input, expected) in new[]
            {
                ("f(x)=3+x", "ef af eks er lig med tre plus eks"),
                ("f(x)=3x−7", "ef af eks er lig med tre gange eks minus syv"),
                ("f(x)=b·a^x", "ef af eks er lig med be gange a opløftet i eks"),
                ("Bestem f(2), og løs f(x)=17.", "Bestem ef af to, og løs ef af eks er lig med sytten."),
                ("f(2,5)", "ef af to komma fem"),
                ("P(0,8) og Q(3,64)", "punkt pe med koordinaterne nul og otte og punkt ku med koordinaterne tre og 64"),
                ("x²", "eks i anden"),
                ("√9", "kvadratroden af ni"),
                ("3+5=8", "tre plus fem er lig med otte"),
                ("Kl. 09.00. Opgave 2 er på side 7.", "Kl. 09.00. Opgave 2 er på side 7.")
            })
            {
                // Plain string equality, so any difference in spacing or punctuation counts as a
                // failure.
                Check(MathSpeech.Normalize(input) == expected, "Formel/prosa: " + input, report);
            }

            // A broad PDF page should be sentence-based, while an ordinary local
            // text block or an explicitly requested paragraph can still form one.
            var pick = new Rect(230, 590, 40, 22);
            // A page-sized box of 1030×880 with the fourth argument true must count as broad.
            Check(PointerReader.IsOverBroadParagraph("Hel PDF-side", new Rect(70, 50, 1030, 880), pick, true), "PDF-side afvises som ét afsnit", report);
            // A 700×50 local block with false must not count as broad.
            Check(!PointerReader.IsOverBroadParagraph("To linjer tekst", new Rect(230, 590, 700, 50), pick, false), "Lokalt afsnit bevares", report);
            // Text containing a blank-line paragraph break, in a 700×100 box with true, must count
            // as broad.
            Check(PointerReader.IsOverBroadParagraph(
                "Første afsnit\n\nAndet afsnit",
                new Rect(230, 590, 700, 100), pick, true), "Hele dokumentet med flere afsnit afvises", report);

            // Regression for the PDF continuing with the following
            // introductory section and table of contents on page 2. OCR must
            // select the entire pointed paragraph, not its first line and then
            // join with the next paragraph.
            var commandLine = Environment.GetCommandLineArgs();
            // IndexOf gives -1 when the flag is absent. The second condition requires a path
            // argument after the flag. If either fails, the whole block is skipped without writing
            // a SKIP line.
            var forewordImage = Array.IndexOf(commandLine, "--verify-foreword-image");
            if (forewordImage >= 0 && forewordImage + 1 < commandLine.Length)
            {
                // The bitmap is disposed when this block ends, after all OCR results have been
                // taken from it.
                using var page = new System.Drawing.Bitmap(commandLine[forewordImage + 1]);
                // Blocks on the OCR task because this method is synchronous.
                var lines = new OcrService().RecognizeLinesAsync(page).GetAwaiter().GetResult();
                var bounds = new System.Drawing.Rectangle(0, 0, page.Width, page.Height);
                // Of all lines starting with the title text, the tallest one is taken, so the
                // large-font title wins over smaller lines with the same start. First throws when
                // no line matches, and the catch below reports that as an abort.
                var heading = lines.Where(line => line.Text.StartsWith("Forord til"))
                    .OrderByDescending(line => line.Bounds.Height).First();
                // The paragraph's first line is found by its opening words. First throws if OCR
                // did not produce it.
                var first = lines.First(line => line.Text.StartsWith("Det skriftlige"));
                // The pointer is placed 3 px inside the first word's left edge and the line's top.
                // A word at left 100 on a line with top 40 gives (103, 43).
                var sentenceTarget = PointerReader.SelectOcrTarget(lines, bounds, IntPtr.Zero,
                    (int)heading.Words[0].Bounds.Left + 3, (int)heading.Bounds.Top + 3,
                    ReadingKind.Sentence);
                var paragraphTarget = PointerReader.SelectOcrTarget(lines, bounds, IntPtr.Zero,
                    (int)first.Words[0].Bounds.Left + 3, (int)first.Bounds.Top + 3,
                    ReadingKind.Paragraph);
                // The line that ends the three-line text box marks where the picked region stops.
                var lastPickedLine = lines.First(line => line.Text.StartsWith("Prøven er todelt"));
                // The union of the first and last picked lines imitates a paragraph region already
                // chosen by the user. It is passed to the next call together with the true flag.
                var pickedParagraph = Rect.Union(first.Bounds, lastPickedLine.Bounds);
                var autoTarget = PointerReader.SelectOcrTarget(lines, bounds, IntPtr.Zero,
                    (int)first.Words[0].Bounds.Left + 3, (int)first.Bounds.Top + 3,
                    ReadingKind.Paragraph, true, pickedParagraph);
                // The target must run from the box's first line to its final sentence and must not
                // take in the next paragraph's opening. The null-conditional plus "== true" turns
                // a missing target into a plain failure instead of an exception.
                Check(autoTarget?.Text.StartsWith("Det skriftlige") == true
                    && autoTarget.Text.Contains("afleveres besvarelsen heraf.")
                    && !autoTarget.Text.Contains("Opgaverne til anden"),
                    "PDF side 2: tre linjers tekstboks færdiggøres med sidste linje, uden næste afsnit", report);

                // Every recognised word in the blue title must pick the title,
                // not just one hard-coded first word.
                foreach (var word in heading.Words)
                {
                    // Each word's own bounds are passed as the picked rectangle, and the pointer
                    // is set 3 px inside that word.
                    var picked = PointerReader.SelectOcrTarget(lines, bounds, IntPtr.Zero,
                        (int)word.Bounds.Left + 3, (int)word.Bounds.Top + 3,
                        ReadingKind.Sentence, true, word.Bounds);
                    // The null test comes first so that the property reads run only on a real
                    // target.
                    Check(picked != null && picked.Text == heading.Text && picked.Kind != ReadingKind.MenuItem,
                        "PDF side 2: pegning på et overskriftsord bevarer hele overskriften", report);
                }
                // The sentence-kind pick from the title's first word must return the whole title,
                // not a menu-style single word.
                Check(sentenceTarget?.Text.Contains("Vejledende enkeltopgaver") == true
                    && sentenceTarget.Text.Contains("2019")
                    && sentenceTarget.Kind != ReadingKind.MenuItem,
                    "PDF side 2: hele den blå overskrift vælges samlet, ikke som enkeltord", report);
                // The paragraph pick must include the last line, which ends with the submission
                // sentence.
                Check(paragraphTarget?.Text.Contains("formelsamling.") == true
                    && paragraphTarget.Text.Contains("afleveres besvarelsen heraf."),
                    "PDF side 2: sidste linje om formelsamling og aflevering følger med", report);
                // Dumps the bounds and text of lines whose top lies strictly between 195 and 530,
                // for inspection. Because Check throws, the dump is written only when every
                // earlier check in this block passed.
                File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-foreword-ocr.txt"),
                    lines.Where(line => line.Bounds.Top is > 195 and < 530)
                        .Select(line => line.Bounds + " " + line.Text));
            }

            // Looked up here but used only after the synthetic and menu checks below.
            var imageIndex = Array.IndexOf(commandLine, "--verify-pdf-image");

            // Runs on every call, since it needs no image or installed recognizer.
            VerifySpatialStrategies(report);

            // Exercise the actual Windows menu recogniser when a language pack
            // is installed. The test is synthetic, contains no user data, and
            // verifies the narrow command-row box rather than a full panorama.
            var ocr = new OcrService();
            // Without any installed recognizer the menu OCR check is skipped without a report
            // line.
            if (ocr.HasAnyRecognizer)
            {
                VerifyMenuOcrAsync(ocr, report).GetAwaiter().GetResult();
            }

            if (imageIndex >= 0 && imageIndex + 1 < commandLine.Length)
            {
                using var image = new System.Drawing.Bitmap(commandLine[imageIndex + 1]);
                var pdfOcr = new OcrService();
                var lines = pdfOcr.RecognizeLinesAsync(image).GetAwaiter().GetResult();
                // The point (300, 606) is in image pixels, and IntPtr.Zero is passed as the window
                // handle. The target must contain the second task's text while leaving out the
                // page header and the first task.
                var pdfTarget = PointerReader.SelectOcrTarget(lines,
                    new System.Drawing.Rectangle(0, 0, image.Width, image.Height),
                    IntPtr.Zero, 300, 606, ReadingKind.Paragraph);
                Check(pdfTarget != null && pdfTarget.Text.Contains("skitse af grafen")
                    && !pdfTarget.Text.Contains("Delprøven") && !pdfTarget.Text.Contains("Opgave 1"),
                    "Noahs PDF-billede: Opgave 2 læses uden sidens top/Opgave 1", report);
            }
        }
        catch (Exception)
        {
            // A failed Check lands here too, so a failure leaves both its own FAIL line and this
            // abort line.
            report.Add("FAIL: Kontrollen blev afbrudt; ingen elevdata eller providerfejl logges.");
        }
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-reading.txt"), report);
    }

    /// <summary>
    /// Runs only the chunking and request-body checks, with the same stop-on-first-failure
    /// behaviour.
    /// </summary>
    internal static void RunChunkChecks()
    {
        var report = new List<string>();
        try
        {
            VerifyNaturalChunks(report);
        }
        catch (Exception)
        {
            report.Add("FAIL: Kontrollen blev afbrudt; ingen elevdata eller providerfejl logges.");
        }
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-chunks.txt"), report);
    }

    /// <summary>
    /// Drives DirectPcmProvider through tagged utterances, the way the speech path uses it. Begin
    /// opens an id, AddSamples appends raw bytes for that id, CompleteChunk and End close it, Clear
    /// discards buffered speech, and IsDrained compares against a playback position. The checks
    /// cover silence between utterances, byte-exact reassembly, no fading, late packets and odd
    /// byte counts.
    /// </summary>
    internal static void RunPlaybackChecks()
    {
        var report = new List<string>();
        try
        {
            // Use the exact PCM shape returned by the provider. The stream has an
            // underrun of silence before, between and after utterances.
            var audioOut = new DirectPcmProvider(new WaveFormat(24_000, 16, 1));
            // At 24 000 samples per second in 16-bit mono, 960 bytes are 480 samples, which is 20
            // ms of output.
            var underrun = new byte[960];
            // With nothing queued, Read must still fill the whole buffer, and every sample must
            // have a magnitude of at most 1. The output is therefore fed near-silence instead of
            // being starved.
            Check(audioOut.Read(underrun, 0, underrun.Length) == underrun.Length &&
                Enumerable.Range(0, underrun.Length / 2).All(i =>
                    Math.Abs(BitConverter.ToInt16(underrun, i * 2)) <= 1),
                "Lydudgangen holdes klar med uhørlig lyd mellem oplæsninger", report);
            audioOut.Begin(1);
            // Eight alternating high-amplitude samples, 16 bytes in total. Any fade-in or fade-out
            // would change the first or last value checked below.
            var samples = new short[] { 24000, -24000, 16000, -16000, 8000, -8000, 24000, -24000 };
            var bytes = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            // Only one byte, half a sample, arrives before the next 20 ms read. Because firstRead
            // must later start at byte 0, that lone byte has to be held back rather than played or
            // dropped.
            audioOut.AddSamples(1, bytes, 0, 1);
            audioOut.Read(underrun, 0, underrun.Length);
            // Bytes 1 to 5 complete three whole samples, which are the 6 bytes read next.
            audioOut.AddSamples(1, bytes, 1, 5);
            var firstRead = new byte[6];
            audioOut.Read(firstRead, 0, firstRead.Length);
            // Simulate a delayed network packet that arrives as arbitrary byte
            // fragments, including odd counts.
            audioOut.AddSamples(1, bytes, 6, 3);
            // The remaining 7 bytes complete the stream, and CompleteChunk marks the end of id 1.
            audioOut.AddSamples(1, bytes, 9, bytes.Length - 9);
            audioOut.CompleteChunk(1);
            // 16 − 6 = 10 bytes remain for the second read.
            var rest = new byte[bytes.Length - firstRead.Length];
            audioOut.Read(rest, 0, rest.Length);
            Check(firstRead.Concat(rest).SequenceEqual(bytes), "Hele lyden bevares byte for byte ved opdelte netværkspakker", report);
            Check(BitConverter.ToInt16(firstRead, 0) == samples[0], "Første sample afspilles ved fuld amplitude uden ramp up", report);
            Check(BitConverter.ToInt16(rest, rest.Length - 2) == samples[^1], "Sidste sample afspilles ved fuld amplitude uden ramp down", report);
            // Counts every byte read from the provider so far: two 960-byte underrun reads plus 6
            // and 10 speech bytes, 1936 in all.
            var totalWritten = (long)underrun.Length * 2 + bytes.Length;
            // At 1934, one sample short, the utterance must not count as drained. At 1936 it must,
            // so speech is only reported finished after its last sample has been output.
            Check(!audioOut.IsDrained(1, totalWritten - 2) && audioOut.IsDrained(1, totalWritten),
                "Sidste sample skal nå lydudgangen før oplæsningen afsluttes", report);

            // Stop discards the buffered speech and silences late packets.
            audioOut.Begin(2);
            audioOut.AddSamples(2, bytes, 0, bytes.Length);
            // Clear drops the 16 queued bytes of id 2.
            audioOut.Clear();
            // A packet arriving for id 2 after Clear must be ignored, which the silent read below
            // proves.
            audioOut.AddSamples(2, bytes, 0, bytes.Length);
            audioOut.Read(underrun, 0, underrun.Length);
            Check(Enumerable.Range(0, underrun.Length / 2).All(i =>
                Math.Abs(BitConverter.ToInt16(underrun, i * 2)) <= 1),
                "Stop fjerner ventende tale og afviser sene pakker", report);
            // Id 3 gets half a sample and is then replaced by id 4 before it completes.
            audioOut.Begin(3);
            audioOut.AddSamples(3, bytes, 0, 1);
            audioOut.Begin(4);
            // Late data and the End call for the superseded id 3 must not leak into id 4. Reading
            // exactly 16 bytes must therefore return only id 4's samples.
            audioOut.AddSamples(3, bytes, 0, bytes.Length);
            audioOut.AddSamples(4, bytes, 0, bytes.Length);
            audioOut.End(3);
            var cleanStart = new byte[bytes.Length];
            audioOut.Read(cleanStart, 0, cleanStart.Length);
            Check(cleanStart.AsSpan().SequenceEqual(bytes), "Ny oplæsning starter rent og påvirkes ikke af den afbrudte oplæsning", report);

            audioOut.Begin(5);
            audioOut.AddSamples(5, bytes, 0, 1);
            var corruptRejected = false;
            // A single leftover byte at CompleteChunk must raise InvalidOperationException. It is
            // caught here so the outcome is recorded, and any other exception type still reaches
            // the outer catch.
            try { audioOut.CompleteChunk(5); } catch (InvalidOperationException) { corruptRejected = true; }
            Check(corruptRejected, "En beskadiget lydstrøm med et halvt sample opdages", report);
        }
        catch (Exception)
        {
            report.Add("FAIL: Kontrollen blev afbrudt; ingen elevdata eller providerfejl logges.");
        }
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-playback.txt"), report);
    }

    /// <summary>
    /// Builds a transparent window that is neither activated nor shown in the taskbar, holding a
    /// heading, a multi-line body and a button. Its Loaded handler points at character positions
    /// through DirectPointerReader.ReadAccessible and walks the resulting sentence sequence. Unlike
    /// the other checks, it sets exit code 1 whenever any FAIL line was recorded.
    /// </summary>
    internal static Window CreateDigitalCheck()
    {
        var report = new List<string>();
        var panel = new StackPanel();
        // Digital documents are real text controls. Keep this local/static and
        // verify text ranges, document bounds and playback boundaries without OCR.
        var heading = new ProbeDocument
        {
            Text = "Forord til Vejledende enkeltopgaver, stx A, efterår 2019",
            FontSize = 22,
            Height = 50,
            IsReadOnly = true
        };
        // The closing pair of identical sentences tests that equal text at different positions is
        // kept apart.
        var body = new ProbeDocument
        {
            Text = "Det skriftlige opgavesæt består af opgaver stillet inden for kernestoffet\n" +
                "andre emner og problemstillinger kan inddrages.\n" +
                "Prøven er todelt. Ved første delprøve må der ikke benyttes andre hjælpemidler end en centralt udmeldt\n" +
                "formelsamling. Efter udløbet af første delprøve afleveres besvarelsen heraf.\n" +
                "Gentaget sætning. Gentaget sætning.",
            FontSize = 16,
            Height = 180,
            IsReadOnly = true,
            AcceptsReturn = true
        };
        var button = new Button { Content = "Gem dokument", Height = 40 };
        // The automation ids let ReadDigitalAsync find each control again with FindFirst.
        AutomationProperties.SetAutomationId(heading, "DigitalHeading");
        AutomationProperties.SetAutomationId(body, "DigitalBody");
        AutomationProperties.SetAutomationId(button, "DigitalButton");
        panel.Children.Add(heading);
        panel.Children.Add(body);
        panel.Children.Add(button);
        var window = new Window
        {
            Title = "NorriRia · digital læsetest",
            Width = 1000,
            Height = 360,
            Content = panel,
            // No menu is rendered. If foreground focus unexpectedly intrudes,
            // the playback assertions below still determine pass/fail.
            Opacity = 0,
            ShowInTaskbar = false,
            ShowActivated = false
        };
        window.Loaded += async (_, _) =>
        {
            try
            {
                // Forces layout so that the character rectangles used for pointing are final.
                window.UpdateLayout();
                var windowHandle = new WindowInteropHelper(window).Handle;
                // Each control is read through its UI Automation element at
                // the pointed text position.
                var headingTarget = await ReadDigitalAsync(heading, "Vejledende", "DigitalHeading", windowHandle);
                // The whole heading must come back, with a sequence that allows continued reading.
                Check(headingTarget?.Text == heading.Text && headingTarget.Sequence != null,
                    "Digital overskrift uden punktum læses samlet", report);
                // "centralt" lies late in a sentence that wraps onto the next line. The result
                // must step back to the sentence start and forward past the line break to
                // "formelsamling.".
                var digital = await ReadDigitalAsync(body, "centralt", "DigitalBody", windowHandle);
                Check(digital?.Text.StartsWith("Ved første delprøve") == true && digital.Text.EndsWith("formelsamling."),
                    "Starter fra sætningens begyndelse og inkluderer sidste fortsættelseslinje", report);
                var playback = digital.Sequence!;
                // UI Automation client calls run on the thread pool, which keeps this window's
                // dispatcher free to serve as their provider. A sentence wrapped across two lines
                // must give at least two highlight rectangles.
                Check((await Task.Run(() => digital.Sequence!.VisibleBounds(digital.Sequence.First)))
                    .Count >= 2, "En sætning på flere linjer har flere markeringsrektangler", report);
                // TakeNext has to continue with the next whole sentence, starting right after the
                // one just read.
                Check((await Task.Run(playback.TakeNext))?.Text == "Efter udløbet af første delprøve afleveres besvarelsen heraf.",
                    "Fortsætter direkte til næste hele sætning", report);
                // Drain the fixture, including the repeated sentence. The
                // check must not depend on ElevenLabs or mic input.
                var repeat1 = (await Task.Run(playback.TakeNext))!;
                var repeat2 = (await Task.Run(playback.TakeNext))!;
                // Compare returning false means the two text ranges differ, so the sequence
                // advances instead of repeating one position.
                Check(repeat1.Text == repeat2.Text && !await Task.Run(() => repeat1.Range.Compare(repeat2.Range)),
                    "Ens sætninger får forskellige tekstpositioner", report);
                // After the last sentence, TakeNext must return null.
                Check(await Task.Run(playback.TakeNext) == null,
                    "Dokumentets slutning afslutter sekvensen", report);

                // Points at the last word of a first line that has no full stop. The sentence must
                // continue to "inddrages." on the next line.
                digital = await ReadDigitalAsync(body, "kernestoffet", "DigitalBody", windowHandle);
                var first = digital!;
                Check(first.Text.StartsWith("Det skriftlige") && first.Text.EndsWith("inddrages."),
                    "Linjeskift klipper ikke en hel sætning", report);

                var buttonElement = await Task.Run(() => AutomationElement.FromHandle(windowHandle)
                    .FindFirst(TreeScope.Descendants,
                        new PropertyCondition(AutomationElement.AutomationIdProperty, "DigitalButton")));
                // The button's label is read as a MenuItem kind with no sequence, so pointing at a
                // control never starts continuous reading.
                var buttonReading = await Task.Run(() => DirectPointerReader.ReadAccessible(buttonElement, new Point(0, 0), true));
                Check(buttonReading.Text == "Gem dokument" && buttonReading.Sequence == null
                    && buttonReading.Kind == ReadingKind.MenuItem,
                    "Knapper læser kun deres egen etiket", report);

                // A supported document that exposes no text must be explicit:
                // no screenshot OCR or speech command is invoked for this kind.
                var rootElement = await Task.Run(() => AutomationElement.FromHandle(windowHandle));
                // The bare window element exposes no document text and must yield Unavailable with
                // an empty string.
                var unavailable = await Task.Run(() => DirectPointerReader.ReadAccessible(rootElement, new Point(0, 0), true));
                Check(unavailable.Kind == ReadingKind.Unavailable && unavailable.Text == "",
                    "Manglende digital tekst viser Læs område uden OCR eller tale", report);

                // Follow the same continuous path as a document: first pointed
                // sentence, then every following sentence to the end.
                var chunks = new List<BufferedText>();
                var reading = first.Sequence!;
                // Streams from the first sentence to the end. The first argument matches the
                // 591-character bound asserted on every chunk, and the callback ignores progress.
                await foreach (var chunk in reading.Stream(591, 10000, _ => { }))
                    chunks.Add(chunk);
                // The body holds six sentences from this start, hence at least five chunks. Every
                // chunk carrying a BeforeAudio marker must also be a flush boundary, and vice
                // versa in count.
                Check(chunks.Count >= 5 && chunks.All(c => c.Text.Length <= 591)
                    && chunks.Count(c => c.BeforeAudio != null) == chunks.Count(c => c.FlushBoundary),
                    "Digital sekvens sender afgrænsede sætninger med lydmarkører", report);

                // Opt-in only, because it plays through the configured speech account and the real
                // audio output.
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "--verify-live-pointer") >= 0)
                {
                    // This optional check may use the machine's configured
                    // ElevenLabs account, but never microphone input. It
                    // exercises the active Read and Point-and-Listen path.
                    var bodyTarget = await ReadDigitalAsync(body, "kernestoffet", "DigitalBody", windowHandle);
                    var bytesPlayed = await LiveChemistryVerification.VerifyPointerSequenceAsync(
                        bodyTarget!.Sequence!, int.MaxValue, false);
                    // Passes only if at least five bytes were reported as played.
                    Check(bytesPlayed >= 5, "Rigtig Peg og lyt-sekvens afspilles gennem ElevenLabs og lydudgangen", report);
                }
            }
            catch (Exception ex)
            {
                // Only the exception's type name is recorded, never its message.
                report.Add("FAIL: Digital kontrol afbrudt: " + ex.GetType().Name);
                Environment.ExitCode = 1;
            }
            finally
            {
                // Also catches FAIL lines that were added before an exception ended the run.
                if (report.Any(line => line.StartsWith("FAIL:")))
                    Environment.ExitCode = 1;
                File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-digital-ui.txt"), report);
                window.Close();
            }
        };
        return window;
    }

    /// <summary>
    /// Builds a hidden window with three Document-role text boxes and reads them through
    /// PointerReader.ReadAccessible. That call returns document bounds, a visible-only flag and the
    /// chosen target. The three cases are an unpunctuated heading, a body cut off inside the
    /// viewport, and a menu row with a document role.
    /// </summary>
    internal static Window CreateDocumentCheck()
    {
        var report = new List<string>();
        var panel = new StackPanel();
        // A long heading without terminal punctuation must still be read as
        // one piece of document text.
        var heading = new ProbeDocument
        {
            Text = "Forord til Vejledende enkeltopgaver, stx A, efterår 2019",
            FontSize = 22,
            Height = 50,
            IsReadOnly = true
        };
        // The last sentence is deliberately cut off inside the document
        // viewport; reading from a point must start at the beginning of the
        // pointed sentence and fetch the visible continuation.
        var body = new ProbeDocument
        {
            Text = "Det skriftlige opgavesæt består af opgaver stillet inden for kernestoffet\n" +
                "andre emner og problemstillinger kan inddrages.\n" +
                "Prøven er todelt. Ved første delprøve må der ikke benyttes andre hjælpemidler end en centralt udmeldt",
            FontSize = 16,
            Height = 110,
            IsReadOnly = true,
            AcceptsReturn = true
        };
        // A command row exposed as a document, so the menu rule has to win over the document role.
        var menu = new ProbeDocument
        {
            Text = "Arkiv Rediger Vis Hjælp",
            FontSize = 20,
            Height = 40,
            IsReadOnly = true
        };
        AutomationProperties.SetAutomationId(heading, "DocumentHeading");
        AutomationProperties.SetAutomationId(body, "DocumentBody");
        AutomationProperties.SetAutomationId(menu, "DocumentMenu");
        panel.Children.Add(heading);
        panel.Children.Add(body);
        panel.Children.Add(menu);

        var window = new Window
        {
            Title = "NorriRia · dokumentkontrol",
            Width = 900,
            Height = 300,
            Content = panel,
            // The window never takes focus and is not shown in the taskbar.
            Opacity = 0,
            ShowInTaskbar = false,
            ShowActivated = false
        };
        window.Loaded += async (_, _) =>
        {
            // Declared outside the try so that the local ReadDocumentAsync below can capture it.
            // It is assigned only after layout has run.
            var windowHandle = IntPtr.Zero;
            try
            {
                window.UpdateLayout();
                windowHandle = new WindowInteropHelper(window).Handle;
                var headingText = await ReadDocumentAsync(heading, heading.Text.IndexOf("Vejledende", StringComparison.Ordinal), "DocumentHeading");
                // The heading must be treated as whole visible document text that contains the
                // title's last part, not as a menu item.
                Check(headingText.DocumentBounds != null && headingText.VisibleOnly
                    && headingText.Target?.Kind != ReadingKind.MenuItem
                    && headingText.Target!.Text.Contains("2019"),
                    "UI Automation-dokument: overskrift uden punktum er hel dokumenttekst, ikke et menupunkt", report);

                // The body's last sentence runs past the viewport. The reading must be a
                // visible-only Paragraph that is backed by document bounds.
                var digital = await ReadDocumentAsync(body, body.Text.IndexOf("Prøven", StringComparison.Ordinal), "DocumentBody");
                Check(digital.DocumentBounds != null && digital.VisibleOnly
                    && digital.Target?.Kind == ReadingKind.Paragraph,
                    "UI Automation-dokument: uafsluttet tekstomløb henter synlige fortsættelseslinjer via OCR", report);

                // In the menu row only the pointed item counts, and VisibleOnly must be false.
                var menuText = await ReadDocumentAsync(menu, menu.Text.IndexOf("Hjælp", StringComparison.Ordinal), "DocumentMenu");
                Check(menuText.Target?.Text == "Hjælp" && menuText.Target.Kind == ReadingKind.MenuItem
                    && !menuText.VisibleOnly,
                    "UI Automation-menu med dokumentrolle: kun det pegede menupunkt læses", report);
            }
            catch
            {
                report.Add("FAIL: Dokumentkontrol afbrudt; ingen elevdata eller credentials logges.");
                Environment.ExitCode = 1;
            }
            finally
            {
                File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-document-ui.txt"), report);
                window.Close();
            }

            // Picks a point 2 px right of the character's left edge at half its height. For a rect
            // at left 120, top 30 with height 20 that gives (122, 40) in control coordinates.
            // PointToScreen then converts this to screen pixels, including DPI, and the int casts
            // truncate.
            async Task<AccessibleReading> ReadDocumentAsync(ProbeDocument control, int offset, string id)
            {
                // Use the real window's rendered text rectangle, including DPI.
                var rect = control.GetRectFromCharacterIndex(offset);
                var point = control.PointToScreen(new Point(rect.Left + 2, rect.Top + rect.Height / 2));
                return await Task.Run(() => PointerReader.ReadAccessible(
                    AutomationElement.FromHandle(windowHandle).FindFirst(
                        TreeScope.Descendants,
                        new PropertyCondition(AutomationElement.AutomationIdProperty, id)),
                    (int)point.X, (int)point.Y, true));
            }
        };
        return window;
    }

    /// <summary>
    /// The full interactive check, in a visible centred window. It covers sentence navigation,
    /// chunking, native and WPF menus, buttons, nested labels, icon glyphs, typing, paragraph
    /// reading, OCR, tooltips and stopping speech. When online is true it also runs the live speech
    /// checks and writes a separate report file.
    /// </summary>
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "A verification process must still emit diagnostics for the caught condition.")]
    public static Window CreateWindow(bool online)
    {
        var report = new List<string>();
        var panel = new StackPanel { Margin = new Thickness(30) };
        var button = new Button { Content = "Gem testdokument", Height = 60 };
        // The button's automation Name is set to something other than the label's text, so the
        // result shows which element was actually read.
        var nestedLabel = new ProbeLabel { Text = "Etiket inde i knappen", FontSize = 18 };
        var buttonWithChild = new Button { Content = nestedLabel, Height = 50 };
        AutomationProperties.SetName(buttonWithChild, "Kun denne knap");
        // The menu has a text item and an icon-font item; the icon must be
        // excluded from what is read.
        var menuLabel = new ProbeLabel { Text = "Åbn testdokument", FontSize = 18 };
        var menuItem = new System.Windows.Controls.MenuItem { Header = menuLabel };
        AutomationProperties.SetName(menuItem, "Åbn testdokument");
        // An icon-font glyph with the same glyph as its automation Name. Reading it must produce
        // nothing.
        var iconLabel = new ProbeLabel
        {
            Text = "\uE8A5",
            FontSize = 18,
            FontFamily = new FontFamily("Segoe Fluent Icons")
        };
        var iconItem = new System.Windows.Controls.MenuItem { Header = iconLabel };
        AutomationProperties.SetName(iconItem, "\uE8A5");
        var menu = new Menu();
        menu.Items.Add(menuItem);
        menu.Items.Add(new System.Windows.Controls.MenuItem { Header = "Et andet menupunkt" });
        menu.Items.Add(iconItem);
        // Three sentences, each with a different ending mark. Wrapping is on so the sentences stay
        // inside the box.
        var edit = new System.Windows.Controls.TextBox
        {
            Text = "Første sætning. Anden sætning! Tredje sætning?",
            FontSize = 20,
            Height = 150,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true
        };
        AutomationProperties.SetAutomationId(edit, "SelectionFixture");
        var untypedMenu = new ProbeDocument
        {
            Text = "Arkiv Rediger Vis Hjælp",
            FontSize = 20,
            Height = 45,
            IsReadOnly = true
        };
        // Fixed at 240 px wide with an ellipsis, so most of the sentence is clipped from view.
        var truncated = new ProbeLabel
        {
            Text = "Dette er en meget lang sætning som fortsætter langt uden for det synlige område.",
            // This single-line fixture must remain clipped with normal
            // system DPI.
            Width = 240,
            Height = 32,
            FontSize = 18,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = global::System.Windows.HorizontalAlignment.Left
        };
        // Never assigned as the label's tooltip. The test opens it manually with IsOpen at a
        // chosen moment.
        var popup = new ToolTip
        {
            Content = new TextBlock
            {
                Text = "Dette er popup-teksten som ikke må overtage oplæsningen.",
                FontSize = 18
            },
            PlacementTarget = truncated
        };
        panel.Children.Add(button);
        panel.Children.Add(buttonWithChild);
        panel.Children.Add(menu);
        panel.Children.Add(untypedMenu);
        panel.Children.Add(truncated);
        panel.Children.Add(edit);

        var window = new Window
        {
            Title = "Skærmoplæser · Kontrol",
            Width = 650,
            Height = 590,
            Content = panel,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };

        // A native Win32 menu bar with a shortcut on the last item. It is
        // destroyed when the test window closes.
        var nativeMenu = NativeMenuReader.CreateMenu();
        // All four native items share id 100 and flag 0. The & marks a mnemonic, and the tab
        // introduces the last item's F1 shortcut text.
        foreach (var label in new[] { "&Arkiv", "&Rediger", "&Vis", "&Hjælp\tF1" })
            NativeMenuReader.AppendMenu(nativeMenu, 0, new UIntPtr(100), label);
        // SetMenu needs a window handle, which exists only from SourceInitialized on.
        window.SourceInitialized += (_, _) =>
        {
            NativeMenuReader.SetMenu(new WindowInteropHelper(window).Handle, nativeMenu);
            NativeMenuReader.DrawMenuBar(new WindowInteropHelper(window).Handle);
        };
        // The native menu is released when the window closes.
        window.Closed += (_, _) => NativeMenuReader.DestroyMenu(nativeMenu);

        window.Loaded += async (_, _) =>
        {
            try
            {
                // Gives rendering and the automation tree time to settle before the first pointer
                // read.
                await Task.Delay(500);
                // A start index that is already at a sentence start must be returned unchanged.
                Check(SentenceNavigator.StartAt(edit.Text, edit.Text.IndexOf("Anden", StringComparison.Ordinal))
                    == edit.Text.IndexOf("Anden", StringComparison.Ordinal), "Sætningsstart", report);
                Check(SentenceNavigator.Split(edit.Text).Count() == 3, "Sætningsvis opdeling", report);
                VerifyNaturalChunks(report);

                var ocr = new OcrService();
                var reader = new PointerReader(ocr, true);
                window.Activate();
                await Task.Delay(150);
                var windowHandle = new WindowInteropHelper(window).Handle;
                // Index 3 is the fourth, shortcut-bearing item. A false result throws inside
                // Check, so nativeRect is valid from here on.
                Check(NativeMenuReader.GetMenuItemRect(windowHandle, nativeMenu, 3, out var nativeRect), "Windows-menuens Hjælp-position findes", report);
                // Points at the item's centre; a rect from 200 to 260 gives x = 230.
                var nativeTarget = await reader.ReadAsync((nativeRect.Left + nativeRect.Right) / 2,
                    (nativeRect.Top + nativeRect.Bottom) / 2, windowHandle, CancellationToken.None);
                // The mnemonic marker and the tab-separated shortcut must both be stripped from
                // the reading.
                Check(nativeTarget?.Text == "Hjælp" && nativeTarget.Kind == ReadingKind.MenuItem && !nativeTarget.Continuous,
                    "Native menulinje læser kun Hjælp uden genvej", report);

                // Automatic reading uses the UI Automation control locator.
                var buttonPoint = button.PointToScreen(new Point(25, 25));
                var buttonTarget = await reader.ReadAsync((int)buttonPoint.X, (int)buttonPoint.Y,
                    new WindowInteropHelper(window).Handle, CancellationToken.None);
                Check(buttonTarget?.Text == "Gem testdokument" && !buttonTarget.Continuous,
                    "Automatisk knapaflæsning", report);

                // A point directly on the label selects that child, not its
                // parent.
                var nestedPoint = nestedLabel.PointToScreen(
                    new Point(5, nestedLabel.ActualHeight / 2));
                // A precondition for the next read: the hit test must land on the inner Text
                // element rather than on the button.
                var nestedElement = AutomationElement.FromPoint(nestedPoint);
                Check(nestedElement.Current.ControlType == ControlType.Text,
                    "Test rammer underliggende tekst, ikke knappen", report);
                var nestedTarget = await reader.ReadAsync((int)nestedPoint.X, (int)nestedPoint.Y,
                    new WindowInteropHelper(window).Handle, CancellationToken.None);
                Check(nestedTarget?.Text == "Etiket inde i knappen" && !nestedTarget.Continuous,
                    "Indlejret etiket læser kun den synlige tekst", report);

                var menuPoint = menuLabel.PointToScreen(
                    new Point(5, menuLabel.ActualHeight / 2));
                var menuTarget = await reader.ReadAsync((int)menuPoint.X, (int)menuPoint.Y,
                    new WindowInteropHelper(window).Handle, CancellationToken.None);
                // Only the pointed word is read, and its box lies within the
                // menu item.
                var menuElement = AutomationElement.FromPoint(menuPoint);
                // Climbs the raw view from the hit element to the enclosing menu item, so its
                // bounds can be compared with the reading's box.
                while (menuElement.Current.ControlType != ControlType.MenuItem)
                    menuElement = TreeWalker.RawViewWalker.GetParent(menuElement);
                // Only the pointed first word is read, and its highlight box must be narrower than
                // the whole menu item.
                Check(menuTarget?.Text == "Åbn" && !menuTarget.Continuous
                    && menuTarget.Bounds.Width < menuElement.Current.BoundingRectangle.Width,
                    "Menu læser og markerer kun det pegede ord", report);

                // If a program exposes the whole command row through a
                // compound Name, the neighbouring items are ignored.
                AutomationProperties.SetName(menuItem, "Åbn testdokument\nEt andet menupunkt\nHjælp");
                // Same point, but the item's Name now lists neighbouring items on separate lines.
                // Those neighbours must not be read.
                var noisyName = await reader.ReadAsync((int)menuPoint.X, (int)menuPoint.Y,
                    new WindowInteropHelper(window).Handle, CancellationToken.None);
                Check(noisyName?.Text == "Åbn" && !noisyName.Continuous,
                    "Sammensat kontrolnavn med nabopunkter ignoreres", report);

                // A menu row exposed with a document role: only the picked
                // menu item should be read, not its siblings.
                var untypedStart = untypedMenu.GetRectFromCharacterIndex(
                    untypedMenu.Text.IndexOf("Hjælp", StringComparison.Ordinal));
                // 6 px inside the first character of "Hjælp" in the document-role row.
                var untypedPoint = untypedMenu.PointToScreen(new Point(
                    untypedStart.Left + 6, untypedStart.Top + untypedStart.Height / 2));
                var untypedTarget = await reader.ReadAsync((int)untypedPoint.X, (int)untypedPoint.Y,
                    new WindowInteropHelper(window).Handle, CancellationToken.None);
                Check(untypedTarget?.Text == "Hjælp" && !untypedTarget.Continuous,
                    "Menu med dokumentrolle læser kun Hjælp, ikke hele rækken", report);

                // Icons in command rows are not words and stay silent.
                var iconPoint = iconLabel.PointToScreen(new Point(5, iconLabel.ActualHeight / 2));
                var iconTarget = await reader.ReadAsync((int)iconPoint.X, (int)iconPoint.Y,
                    new WindowInteropHelper(window).Handle, CancellationToken.None);
                // The glyph-only item must return null. Neither a label nor an OCR result is
                // accepted there.
                Check(iconTarget == null, "Menuikon uden tekst er tavst, uden OCR-fallback", report);
                // A glyph on its own cleans to null, while a glyph followed by a word keeps only
                // the word.
                Check(PointerReader.CleanControlLabel("\uE8A5") == null
                    && PointerReader.CleanControlLabel("\uE8A5 Gem") == "Gem",
                    "Ikonglyffer filtreres fra kontrolnavne", report);

                NativeMethods.SetForegroundWindow(windowHandle);
                window.Activate();
                edit.Focus();
                await Task.Delay(150);
                // Keystrokes are only sent when this window is in the foreground and the edit box
                // has focus. Otherwise nothing is typed and a SKIP line is written.
                if (NativeMethods.GetForegroundWindow() == windowHandle && edit.IsKeyboardFocused)
                {
                    NativeMethods.TypeText("Dansk æøå ");
                    await Task.Delay(150);
                    Check(edit.Text.Contains("Dansk æøå"), "Unicode-indsættelse i tekstfelt", report);
                }
                else
                    report.Add("SKIP: Unicode-indsættelse · Testvinduet har ikke tastaturfokus; ingen tastetryk sendt.");

                var start = edit.Text.IndexOf("Anden", StringComparison.Ordinal);
                var rect = edit.GetRectFromCharacterIndex(start);
                // Points 3 px into "Anden", the start of the middle sentence.
                var point = edit.PointToScreen(new Point(rect.Left + 3, rect.Top + rect.Height / 2));
                var sentence = await reader.ReadAsync((int)point.X, (int)point.Y, new WindowInteropHelper(window).Handle, CancellationToken.None);
                // Pointing mid-paragraph must read the whole paragraph from its first sentence, as
                // continuous reading.
                Check(sentence?.Kind == ReadingKind.Paragraph && sentence.Continuous
                    && sentence.Text.Contains("Første sætning") && sentence.Text.Contains("Anden sætning")
                    && sentence.Text.Contains("Tredje sætning"),
                    "Hele afsnittet læses fra start ved pegning midt i afsnittet", report);

                if (ocr.HasAnyRecognizer)
                {
                    // Draws one line of black Arial text on a white 900×160 bitmap.
                    using var bitmap = new System.Drawing.Bitmap(900, 160);
                    using var graphics = System.Drawing.Graphics.FromImage(bitmap);
                    graphics.Clear(System.Drawing.Color.White);
                    using var font = new System.Drawing.Font("Arial", 28);
                    graphics.DrawString("Dette er en test.", font, System.Drawing.Brushes.Black, 20, 20);
                    var text = await ocr.RecognizeLinesAsync(bitmap);
                    // At least one recognised line must contain the word and report a real
                    // position, wider than 30 px.
                    Check(text.Any(line => line.Text.Contains("test", StringComparison.OrdinalIgnoreCase) && line.Bounds.Width > 30), "Lokal OCR med tekstpositioner", report);
                    await VerifyMenuOcrAsync(ocr, report);
                    VerifySpatialStrategies(report);

                    // The read of a truncated control starts before its
                    // tooltip opens; the tooltip text must not take over.
                    var clipped = truncated.PointToScreen(new Point(20, 15));
                    // The read starts first, and the tooltip opens 150 ms later while that read is
                    // still in progress.
                    var readTask = reader.ReadAsync((int)clipped.X, (int)clipped.Y,
                        windowHandle, CancellationToken.None);
                    await Task.Delay(150);
                    popup.IsOpen = true;
                    var clippedTarget = await readTask;
                    // The result must stay on the label's visible sentence start. Both the tooltip
                    // text and the clipped tail of the sentence are excluded.
                    Check(clippedTarget?.Kind == ReadingKind.Sentence
                        && clippedTarget.Text.StartsWith("Dette er") && !clippedTarget.Text.Contains("popup")
                        && !clippedTarget.Text.Contains("synlige område"),
                        "Trunkeret synlig sætning fastholdes når tooltip dukker op", report);

                    // A new pointing gesture while the tooltip is open may
                    // read the tooltip itself.
                    await Task.Delay(100);
                    // Points inside the open tooltip's text block for a fresh, separate read.
                    var tooltipHit = ((TextBlock)popup.Content).PointToScreen(new Point(25, 12));
                    var tooltipTarget = await reader.ReadAsync((int)tooltipHit.X, (int)tooltipHit.Y,
                        windowHandle, CancellationToken.None);
                    // A new pointer read inside the tooltip is allowed to read the tooltip's own
                    // sentence.
                    Check(tooltipTarget?.Text.Contains("ikke må overtage") == true
                        && tooltipTarget.Kind == ReadingKind.Sentence,
                        "Tooltip kan læses ved bevidst ny pegning ind i den", report);
                    // Closes the tooltip again after the read.
                    popup.IsOpen = false;
                }
                else
                {
                    report.Add("SKIP: Lokal OCR · Windows OCR-sprog mangler");
                }

                // Both calls run with no stream started. Reaching the PASS line below means
                // neither call threw.
                using (var speech = new SpeechService())
                {
                    speech.Stop();
                    // A second press with no active stream must be harmless.
                    speech.Stop();
                }
                report.Add("PASS: Gentagen stop uden aktiv lyd");

                if (online)
                {
                    // Runs only for the online variant, which writes to its own report file.
                    await VerifyOnlineAsync(report);
                }
            }
            catch (Exception ex)
            {
                // For InvalidOperationException the message is included, because Check puts its
                // check name there. Messages of any other exception type are replaced by a fixed
                // text.
                report.Add("FAIL: " + ex.GetType().Name + " · " + (ex is InvalidOperationException ? ex.Message : "Kontrollen blev afbrudt."));
            }
            finally
            {
                // Offline and online runs write to separate files.
                File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, online ? "verification-online.txt" : "verification.txt"), report);
                window.Close();
            }
        };
        return window;
    }

    /// <summary>
    /// Records the result line first and then throws on failure. The caller's catch therefore still
    /// has the FAIL line in its report.
    /// </summary>
    private static void Check(bool condition, string name, List<string> report)
    {
        report.Add((condition ? "PASS: " : "FAIL: ") + name);
        if (!condition) throw new InvalidOperationException(name);
    }

    /// <summary>
    /// A TextBlock given its own automation peer, so it appears as a Text element named by its
    /// Text.
    /// </summary>
    private sealed class ProbeLabel : TextBlock
    {
        protected override AutomationPeer OnCreateAutomationPeer() => new ProbeLabelPeer(this);
    }

    private sealed class ProbeLabelPeer : FrameworkElementAutomationPeer
    {
        public ProbeLabelPeer(ProbeLabel owner) : base(owner)
        {
        }

        /// <summary>
        /// Reporting both control and content element keeps the label visible in the control view
        /// that the reader and hit tests use.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;
        /// <summary>
        /// The Name always comes from the Text property, whatever automation Name is set on the
        /// label.
        /// </summary>
        protected override string GetNameCore() => ((ProbeLabel)Owner).Text;
    }

    /// <summary>
    /// A TextBox whose peer reports the Document control type. It imitates document viewers while
    /// keeping the text box's automation support.
    /// </summary>
    private sealed class ProbeDocument : TextBox
    {
        protected override AutomationPeer OnCreateAutomationPeer() => new ProbeDocumentPeer(this);
    }

    private sealed class ProbeDocumentPeer : TextBoxAutomationPeer
    {
        public ProbeDocumentPeer(ProbeDocument owner) : base(owner)
        {
        }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Document;
    }

    /// <summary>
    /// Renders a menu row above a content line, runs real OCR and points at the centre of the
    /// recognised "Hjælp". The target must be that word alone, with identical bounds. It then
    /// checks FirstControlLine and, when a screenshot path follows the flag, the fixed point (597,
    /// 28) in that image.
    /// </summary>
    private static async Task VerifyMenuOcrAsync(OcrService ocr, List<string> report)
    {
        // Imitate a command strip above a larger document. First a compact
        // rendered test covers real OCR; then an optional supplied screenshot
        // is checked at the point (597,28).
        using var bitmap = new System.Drawing.Bitmap(900, 240);
        // The Graphics object is released before the bitmap is handed to OCR.
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.Clear(System.Drawing.Color.White);
            using var font = new System.Drawing.Font("Arial", 24);
            // Three spaces between items keep them apart as separate words.
            graphics.DrawString("Arkiv   Rediger   Vis   Hjælp", font, System.Drawing.Brushes.Black, 20, 15);
            graphics.DrawString("Dette er indholdet under menuen.", font, System.Drawing.Brushes.Black, 20, 95);
        }

        var lines = await ocr.RecognizeLinesAsync(bitmap);
        // First throws if OCR did not recognise the word exactly, and the caller reports that as
        // an abort.
        var help = lines.SelectMany(line => line.Words).First(word => word.Text == "Hjælp");
        // Centre of the word: a box at left 500 and width 80 gives x = 540.
        var target = PointerReader.SelectOcrTarget(lines,
            new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), IntPtr.Zero,
            (int)(help.Bounds.Left + help.Bounds.Width / 2),
            (int)(help.Bounds.Top + help.Bounds.Height / 2));
        Check(target?.Text == "Hjælp" && !target.Continuous && target.Bounds == help.Bounds,
            "OCR-menurække læser kun peget ord, ikke dokumentet nedenunder", report);
        // The tab-separated shortcut and the following description line are cut off, leaving only
        // the label.
        Check(PointerReader.FirstControlLine("Hjælp\tF1\nAndre funktioner") == "Hjælp",
            "Genvej og beskrivelse sendes ikke med etiketten", report);

        var commandLine = Environment.GetCommandLineArgs();
        var menuIndex = Array.IndexOf(commandLine, "--verify-menu-image");
        if (menuIndex >= 0 && menuIndex + 1 < commandLine.Length)
        {
            using var screenshot = new System.Drawing.Bitmap(commandLine[menuIndex + 1]);
            var realLines = await ocr.RecognizeLinesAsync(screenshot);
            var realTarget = PointerReader.SelectOcrTarget(realLines,
                new System.Drawing.Rectangle(0, 0, screenshot.Width, screenshot.Height),
                IntPtr.Zero, 597, 28);
            Check(realTarget?.Text == "Hjælp" && !realTarget.Continuous,
                "Noahs Codex-skærmbillede: kun Hjælp ved (597,28)", report);
        }
    }

    /// <summary>
    /// Builds synthetic OCR lines with known geometry and checks three rules. A multi-line block is
    /// read as one paragraph, a lone prose line as one sentence, and a wide-gapped title without
    /// punctuation as one block.
    /// </summary>
    private static void VerifySpatialStrategies(List<string> report)
    {
        // Synthetic OCR lines without user images or private content: a
        // multi-line body is read as one paragraph, and a single prose line
        // as one sentence.
        OcrTextLine Line(string text, int y)
        {
            // Each line is 400×20 at x = 10. Words start every 60 px and are 55 px wide, so the
            // third word covers x 130 to 185.
            return new OcrTextLine(text, new Rect(10, y, 400, 20),
                text.Split(' ').Select((word, i) => new OcrTextWord(
                    word, new Rect(10 + i * 60, y, 55, 20))).ToList());
        }

        // The first three lines are 30 px apart, leaving a 10 px gap. The fourth starts at y 130,
        // a 40 px gap after the third, which separates it as the next paragraph.
        var paragraph = new[]
        {
            Line("Første linje i afsnittet", 10),
            Line("Anden linje i afsnittet", 40),
            Line("Tredje linje i afsnittet.", 70),
            Line("Næste afsnit holdes udenfor.", 130)
        };
        // (80, 50) lies in the second line (y 40 to 60) on its second word (x 70 to 125).
        var selected = PointerReader.SelectOcrTarget(paragraph,
            new System.Drawing.Rectangle(0, 0, 700, 300), IntPtr.Zero, 80, 50);
        Check(selected?.Kind == ReadingKind.Paragraph
            && selected.Text.StartsWith("Første") && selected.Text.Contains("Tredje")
            && !selected.Text.Contains("Næste"),
            "OCR vælger hele pegede afsnit, ikke næste afsnit", report);

        // (80, 20) lies on the single line's second word.
        var prose = PointerReader.SelectOcrTarget(new[]
        {
            Line("Dette er en løs sætning.", 10)
        }, new System.Drawing.Rectangle(0, 0, 700, 300), IntPtr.Zero, 80, 20);
        Check(prose?.Kind == ReadingKind.Sentence && prose.Text == "Dette er en løs sætning."
            && !prose.Continuous, "Løs sætning læses samlet én gang", report);

        // A short document title with wide word gaps and no sentence
        // punctuation must be read as one logical OCR block.
        var titleWords = new[] { "Forord", "til", "Vejledende", "enkeltopgaver,", "stx", "A,", "efterår", "2019" };
        // Eight 60-px words at a 100-px step leave 40-px gaps, much wider than the 5-px gaps
        // above.
        var title = new OcrTextLine(string.Join(" ", titleWords), new Rect(10, 10, 800, 30),
            titleWords.Select((text, i) => new OcrTextWord(text, new Rect(10 + i * 100, 10, 60, 30))).ToList());
        // (215, 20) falls in the third word (x 210 to 270), whose bounds are also passed as the
        // picked rectangle.
        var pickedTitle = PointerReader.SelectOcrTarget(new[] { title },
            new System.Drawing.Rectangle(0, 0, 900, 100), IntPtr.Zero, 215, 20,
            ReadingKind.Sentence, true, title.Words[2].Bounds);
        Check(pickedTitle?.Text == title.Text && pickedTitle.Kind != ReadingKind.MenuItem,
            "Dokumentoverskrift med brede mellemrum og intet punktum læses samlet", report);
    }

    /// <summary>
    /// Checks the speech request body and the natural chunking. SpeechSequenceContext holds the
    /// last played text that the next request sends as previous_text, and a new context starts
    /// empty. For each speed, text at the plain-text limit must still fit the chunk length once the
    /// tempo tag is added.
    /// </summary>
    private static void VerifyNaturalChunks(List<string> report)
    {
        var chunking = new SpeechSequenceContext();
        using (var processedRequest = JsonDocument.Parse(
            ElevenLabsService.CreateSpeechJson("Første sætning.", null, "normal", chunking.PreviousText)))
        {
            var root = processedRequest.RootElement;
            // The model id is read back from the serialized body, not from a constant.
            Check(root.GetProperty("model_id").GetString() == "eleven_v4_turbo",
                "Ny TTS-model sendes i REST-feltet model_id", report);
            Check(root.GetProperty("previous_text").ValueKind == JsonValueKind.Null,
                "Første bid har ingen tidligere tekst", report);
            var settings = root.GetProperty("voice_settings");
            Check(settings.GetProperty("use_speaker_boost").GetBoolean() == false
                && settings.GetProperty("similarity_boost").GetDouble() == 0.75,
                "Voice settings: speaker boost fra og similarity 0.75", report);
        }
        // Marks the first sentence as played, so the next request carries it as context.
        chunking.Played("Første sætning.");
        using (var nextRequest = JsonDocument.Parse(
            ElevenLabsService.CreateSpeechJson("Næste sætning.", null, "normal", chunking.PreviousText)))
        {
            Check(nextRequest.RootElement.GetProperty("previous_text").GetString()
                == "Første sætning.", "Næste bid modtager forrige afspillede tekst som previous_text", report);
        }
        Check(new SpeechSequenceContext().PreviousText == null,
            "Ny oplæsning arver ikke kontekst fra tidligere oplæsning", report);
        // Each speed is tested at its own plain-text limit filled with 'a' characters.
        foreach (var speed in new[] { "slow", "normal", "fast" })
        {
            var maximumPlainText = ElevenLabsService.SpeechTextLimit(
                "eleven_v4_turbo", speed);
            using var speedRequest = JsonDocument.Parse(
                ElevenLabsService.CreateSpeechJson(new string('a', maximumPlainText), null, speed));
            var processed = speedRequest.RootElement.GetProperty("text").GetString()!;
            // "[slowly] " and "[rushed] " are 9 characters each. With the 600-character bound
            // named in the check, a tagged speed's plain limit can therefore be at most 591.
            // Normal speed must carry no bracketed tag at all.
            Check(processed.Length <= TextChunker.SpeechChunkLength && (speed == "normal"
                ? !processed.StartsWith('[')
                : processed.StartsWith(speed == "slow" ? "[slowly] " : "[rushed] ")),
                "V4 Turbo: " + speed + " giver korrekt tempo og højst 600 tegn inklusive tempo-tag", report);
        }

        Check(SplitChunks("Første sætning. Anden sætning! Sidste spørgsmål?").SequenceEqual([
            "Første sætning.",
            "Anden sætning!",
            "Sidste spørgsmål?"]), "TTS-sætninger sendes som separate naturlige bidder", report);
        // Abbreviations with internal full stops must not end a sentence.
        Check(SplitChunks("Vi bruger f.eks. bøger og bl.a. billeder. Det virker.").SequenceEqual([
            "Vi bruger f.eks. bøger og bl.a. billeder.",
            "Det virker."]), "Danske forkortelser deler ikke sætningen", report);
        // Titles, initials, a clock time and a decimal comma must keep the text at exactly two
        // chunks.
        Check(SplitChunks("Dr. Hansen og H. C. Andersen mødes kl. 14.30 med 2,5 liter vand. Så går de hjem.").Length == 2, "Titler, initialer, klokkeslæt og decimaltal holdes samlet", report);
        // A closing quotation mark belongs to the sentence it ends.
        Check(SplitChunks("Hun sagde: \"Læs teksten.\" Så læste vi videre.").SequenceEqual([
            "Hun sagde: \"Læs teksten.\"",
            "Så læste vi videre."]), "Slutcitat følger med sin sætning", report);
        // An ellipsis inside a sentence must not cause a split.
        Check(SplitChunks("Jeg tænker... måske læser vi videre. Det gør vi.").Length == 2, "Tænkepause giver ikke et kunstigt sætningsbrud", report);
        // A single line break joins with a space, while a blank line separates paragraphs.
        Check(SplitChunks("En linje som\nfortsætter her.\n\nNæste afsnit.").SequenceEqual([
            "En linje som fortsætter her.",
            "Næste afsnit."]), "Linjeombrydning bevares som sammenhængende sætning", report);
        // Within the default length, semicolons and colons do not split.
        Check(SplitChunks("Husk: læs teksten; skriv svaret.").Length == 1, "Korte sætninger deles ikke unødigt ved semikolon eller kolon", report);
        // With a 40-character bound, the 86-character sentence must split at its two semicolons.
        // The first part, including its semicolon, is 25 characters.
        var longSentence = SplitChunks(
            "Den første del er vigtig; den anden del er også vigtig; til sidst afsluttes sætningen.", 40);
        // Rejoining with single spaces must restore the original, so no text is lost or duplicated
        // at the splits.
        Check(longSentence.Length == 3 && longSentence[0].EndsWith(';') && longSentence[1].EndsWith(';')
            && string.Join(" ", longSentence) == "Den første del er vigtig; " +
                "den anden del er også vigtig; til sidst afsluttes sætningen.",
            "Lang sætning deles ved naturlige sætningsdele uden teksttab", report);
        // Each word has 9 characters, so 100 words joined with spaces come to 999 characters.
        var unpunctuated = string.Join(" ", Enumerable.Repeat("læsetekst", 100));
        // Six words with their spaces take 59 characters, the most that fits under the 60 bound.
        // The check still asserts only the bound and lossless rejoining.
        var wordChunks = SplitChunks(unpunctuated, 60);
        Check(wordChunks.All(chunk => chunk.Length <= 60) && string.Join(" ", wordChunks) == unpunctuated,
            "Tekst uden tegnsætning har ordgrænse som sikker reserve", report);
    }

    /// <summary>
    /// Requests speech audio into memory, then streams that same 24 kHz PCM to the realtime
    /// transcription socket and expects the committed transcript to contain the test word. Both
    /// stages share one 35-second cancellation token. A missing key produces a SKIP line instead of
    /// a failure.
    /// </summary>
    private static async Task VerifyOnlineAsync(List<string> report)
    {
        var key = SecretStore.LoadElevenLabsApiKey();
        if (string.IsNullOrWhiteSpace(key))
        {
            report.Add("SKIP: ElevenLabs · Ingen nøgle konfigureret");
            return;
        }
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(35));
        var settings = ProgramSettings.Load();
        using var pcm = new MemoryStream();
        // PCM is only collected into memory, not played, so this check needs no audio device.
        await new ElevenLabsService().StreamSpeechPcmAsync(key, settings.ElevenLabsVoiceId, "eleven_v4_turbo", "Dette er en test.",
            "normal", (bytes, count) => pcm.Write(bytes, 0, count), timeout.Token);
        Check(pcm.Length > 1000, "ElevenLabs TTS · PCM modtaget (uden afspilning)", report);
        using var socket = new System.Net.WebSockets.ClientWebSocket();
        socket.Options.SetRequestHeader("xi-api-key", key);
        // The format pcm_24000 matches the rate of the synthesised audio, which is fed back
        // unchanged. Manual commit means no transcript is finalised until a chunk with commit =
        // true is sent.
        await socket.ConnectAsync(new Uri("wss://api.elevenlabs.io/v1/speech-to-text/realtime" +
            "?model_id=scribe_v2_realtime&audio_format=pcm_24000&language_code=da&commit_strategy=manual" +
            "&filter_background_audio=true"), timeout.Token);
        JsonElement root;
        // Warnings before the session starts are noted and skipped. Any other first message type
        // fails the check.
        while (true)
        {
            using var first = await ReceiveJsonAsync(socket, timeout.Token);
            root = first.RootElement;
            var firstType = root.GetProperty("message_type").GetString();
            if (firstType == "warning")
            {
                report.Add("INFO: STT sendte en advarsel før sessionsstart.");
                continue;
            }
            Check(firstType == "session_started", "Scribe v2 Realtime · Forbundet (" + firstType + ")", report);
            break;
        }

        var audio = pcm.ToArray();
        // The audio goes out in 4800-byte slices (24 000 / 5). At 16-bit mono and 24 kHz that is
        // 2400 samples, or 100 ms per message. The last slice may be shorter.
        for (var offset = 0; offset < audio.Length; offset += 24_000 / 5)
        {
            var count = Math.Min(24_000 / 5, audio.Length - offset);
            var chunk = JsonSerializer.Serialize(new
            {
                message_type = "input_audio_chunk",
                audio_base_64 = Convert.ToBase64String(audio, offset, count),
                commit = false,
                sample_rate = 24_000
            });
            await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(chunk)), System.Net.WebSockets.WebSocketMessageType.Text, true, timeout.Token);
        }
        // The commit carries 100 ms of zero samples, so the message that finalises the transcript
        // contains audio of its own.
        var commit = JsonSerializer.Serialize(new
        {
            message_type = "input_audio_chunk",
            audio_base_64 = Convert.ToBase64String(new byte[24_000 / 5]),
            commit = true,
            sample_rate = 24_000
        });
        await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(commit)), System.Net.WebSockets.WebSocketMessageType.Text, true, timeout.Token);
        // Partial transcripts and warnings are skipped until the committed transcript arrives. Any
        // other message type throws.
        while (true)
        {
            using var response = await ReceiveJsonAsync(socket, timeout.Token);
            root = response.RootElement;
            var type = root.GetProperty("message_type").GetString();
            if (type == "committed_transcript")
            {
                root = response.RootElement;
                var transcript = root.GetProperty("text").GetString();
                Check(transcript != null && transcript.Contains("test", StringComparison.OrdinalIgnoreCase), "Scribe · Dansk syntetisk testlyd transskriberet", report);
                break;
            }
            if (type is not "partial_transcript" and not "warning")
                throw new InvalidOperationException("STT-kontrol: " + type);
        }
        // The socket is aborted rather than closed with a handshake once the transcript is in.
        socket.Abort();
    }

    /// <summary>
    /// Collects one complete WebSocket message from as many 8 KB frames as it takes and parses it
    /// as JSON. A close frame throws instead of returning a partial document.
    /// </summary>
    private static async Task<JsonDocument> ReceiveJsonAsync(System.Net.WebSockets.ClientWebSocket socket, CancellationToken token)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        System.Net.WebSockets.WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                throw new InvalidOperationException("STT-forbindelsen lukkede.");
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonDocument.Parse(message.ToArray());
    }

    /// <summary>
    /// Uses the production chunk length unless a smaller bound is given, which lets the tests force
    /// splits on short text.
    /// </summary>
    internal static string[] SplitChunks(string text, int length = TextChunker.SpeechChunkLength) => TextChunker.SplitIntoNaturalChunks(text, length).ToArray();

    /// <summary>
    /// Points 2 px into the first occurrence of the word, at half the line height, and reads the
    /// automation element with that id. Unlike ReadDocumentAsync it calls DirectPointerReader and
    /// passes the screen point as a WPF Point. The lookup and the read run on the thread pool.
    /// </summary>
    private static async Task<ReadingTarget?> ReadDigitalAsync(ProbeDocument control, string word, string id, IntPtr windowHandle)
    {
        var rect = control.GetRectFromCharacterIndex(control.Text.IndexOf(word, StringComparison.Ordinal));
        var point = control.PointToScreen(new Point(rect.Left + 2, rect.Top + rect.Height / 2));
        return await Task.Run(() =>
            DirectPointerReader.ReadAccessible(
                AutomationElement.FromHandle(windowHandle).FindFirst(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.AutomationIdProperty, id)),
                point, true));
    }
}
