/*
 * Fetches a JSON list of weekly event schedules once, keeps the active ones, and redraws one
 * countdown card per event into the given StackPanel every second. InicializarAsync must run
 * first: it awaits the download into the eventos list, then starts a DispatcherTimer whose ticks
 * call AtualizarTimers. Each tick clears the panel, finds every event's next occurrence with
 * GetNextEventTime, sorts by seconds remaining and builds fresh cards through CriarCardEvento.
 * Events five minutes away or less get a red style, a "!" marker and a pulsing background from
 * AnimarPulso. The list is never reloaded after startup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;

namespace SelnoFen
{
    public class EventosManager
    {
        private DispatcherTimer timer;
        private readonly StackPanel container;
        private readonly string url;

        /// <summary>
        /// Replaced as a whole only after a successful response; it starts empty, so if the first
        /// load fails the panel stays blank.
        /// </summary>
        private List<EventoSimplificado> eventos = new List<EventoSimplificado>();

        public EventosManager(StackPanel container, string jsonUrl)
        {
            this.container = container;
            this.url = jsonUrl;
        }

        /// <summary>
        /// Awaits the load before the timer exists, so the first tick already has data; the direct
        /// call after Start draws the cards at once instead of one second later.
        /// </summary>
        public async Task InicializarAsync()
        {
            await CarregarEventos();
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += (s, e) => AtualizarTimers();
            timer.Start();
            AtualizarTimers();
        }

        // ============================================================
        //  Carrega eventos do servidor
        // ============================================================
        private async Task CarregarEventos()
        {
            // Any failure is swallowed, so the caller always completes normally: a network error,
            // bad JSON, a null list or an unparsable inner schedule.
            try
            {
                using (var client = new HttpClient())
                {
                    var response = await client.GetAsync(url);
                    // A non-success status returns before eventos is replaced, so the list keeps
                    // whatever it already held.
                    if (!response.IsSuccessStatusCode) return;

                    var json = await response.Content.ReadAsStringAsync();
                    var brutos = JsonConvert.DeserializeObject<List<EventoBruto>>(json);

                    eventos = new List<EventoSimplificado>();

                    foreach (var ev in brutos)
                    {
                        // Only entries whose Ativo is exactly 1 are shown; 0 or any other value
                        // skips the entry.
                        if (ev.Ativo != 1) continue;
                        // Schedule arrives as JSON text embedded in the outer JSON, so it is
                        // parsed a second time, and only its inner Schedule dictionary is kept.
                        var interno = JsonConvert.DeserializeObject<EventoInterno>(ev.Schedule);
                        eventos.Add(new EventoSimplificado
                        {
                            Nome = ev.Nome,
                            Schedule = interno.Schedule
                        });
                    }
                }
            }
            catch { }
        }

        // Paleta Medieval Dark
        private static readonly FontFamily FontAlert = new FontFamily("Lucida Console, Consolas, Courier New");
        private static readonly FontFamily FontText = new FontFamily("Lucida Console, Consolas, Courier New");
        private static readonly Color GrayPrimary = (Color)ColorConverter.ConvertFromString("#C6C6C6");
        private static readonly Color GrayDark = (Color)ColorConverter.ConvertFromString("#8A8A8A");
        private static readonly Color UrgentColor = (Color)ColorConverter.ConvertFromString("#FF4444");
        private static readonly Color UrgentGlow = (Color)ColorConverter.ConvertFromString("#FF2222");

        // ============================================================
        //  Atualiza os timers na tela
        // ============================================================
        private void AtualizarTimers()
        {
            // The panel is emptied and rebuilt from scratch on every tick, so each card is new
            // every second, including its pulse animation.
            container.Children.Clear();

            // Events with no upcoming time, such as an empty schedule, drop out. The remaining
            // seconds are floored at 0 and truncated to int, and the soonest event comes first.
            var lista = eventos
                .Select(ev => new { Evento = ev, Next = GetNextEventTime(ev.Schedule) })
                .Where(x => x.Next.HasValue)
                .Select(x => new
                {
                    x.Evento,
                    x.Next,
                    DiffSeconds = (int)Math.Max(0, (x.Next.Value - DateTime.Now).TotalSeconds)
                })
                .OrderBy(x => x.DiffSeconds)
                .ToList();

            foreach (var item in lista)
            {
                // 300 seconds: an event that starts within five minutes is drawn as urgent.
                bool isUrgent = item.DiffSeconds <= 300;
                var card = CriarCardEvento(item.Evento.Nome, item.DiffSeconds, isUrgent);
                container.Children.Add(card);
            }
        }

        // ============================================================
        //  Cria card HUD padronizado
        // ============================================================
        private Border CriarCardEvento(string nome, int diffSeconds, bool isUrgent)
        {
            // Cores base
            Color baseBg = isUrgent
                ? Color.FromArgb(40, 255, 50, 50)
                : Color.FromArgb(20, 255, 255, 255);

            Color borderColor = isUrgent
                ? Color.FromArgb(180, 220, 60, 60)
                : Color.FromArgb(90, 178, 178, 178);

            Color accentColor = isUrgent ? UrgentColor : GrayDark;

            var card = new Border
            {
                Background = new SolidColorBrush(baseBg),
                BorderBrush = new SolidColorBrush(borderColor),
                BorderThickness = new Thickness(1, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 5),
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(0)
            };

            // Linha de accent na borda esquerda
            var accent = new Border
            {
                Width = 3,
                Background = new SolidColorBrush(accentColor),
                VerticalAlignment = VerticalAlignment.Stretch
            };

            if (isUrgent)
            {
                accent.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = UrgentGlow,
                    ShadowDepth = 0,
                    BlurRadius = 8,
                    Opacity = 0.9
                };
            }

            // Three columns: a 3-pixel accent strip, the name taking the remaining width, and the
            // timer sized to its content.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Grid.SetColumn(accent, 0);
            grid.Children.Add(accent);

            // Nome do evento
            var txtNome = new TextBlock
            {
                Text = nome,
                FontFamily = FontText,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(isUrgent
                    ? Color.FromArgb(255, 255, 180, 180)
                    : Color.FromArgb(255, 232, 232, 232)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 7, 8, 7)
            };

            Grid.SetColumn(txtNome, 1);
            grid.Children.Add(txtNome);

            // Timer destacado
            var timerBorder = new Border
            {
                Background = new SolidColorBrush(isUrgent
                    ? Color.FromArgb(60, 220, 60, 60)
                    : Color.FromArgb(38, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(isUrgent
                    ? Color.FromArgb(120, 220, 80, 80)
                    : Color.FromArgb(90, 178, 178, 178)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(0),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 6, 10, 6),
                VerticalAlignment = VerticalAlignment.Center
            };

            var txtTimer = new TextBlock
            {
                Text = FormatRemainingTime(diffSeconds),
                FontFamily = FontText,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(isUrgent
                    ? Color.FromArgb(255, 255, 120, 120)
                    : Color.FromArgb(255, 202, 202, 202)),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                MinWidth = 72
            };

            timerBorder.Child = txtTimer;
            Grid.SetColumn(timerBorder, 2);
            grid.Children.Add(timerBorder);

            // Indicador urgente (!) adicional
            if (isUrgent)
            {
                var alert = new TextBlock
                {
                    Text = "!",
                    FontFamily = FontAlert,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(UrgentColor),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 4, 0)
                };

                var alertCell = new ColumnDefinition { Width = GridLength.Auto };
                // Inserting an Auto column at index 2 pushes the timer's column to index 3. The
                // timer is therefore reassigned to column 3 and the "!" marker takes column 2.
                grid.ColumnDefinitions.Insert(2, alertCell);
                Grid.SetColumn(timerBorder, 3);
                Grid.SetColumn(alert, 2);
                grid.Children.Add(alert);

                // Runs before card.Child is set and replaces the Background assigned above with an
                // animated brush.
                AnimarPulso(card, baseBg);
            }

            card.Child = grid;
            return card;
        }

        // ============================================================
        //  Animação de pulso para eventos urgentes
        // ============================================================
        private void AnimarPulso(Border card, Color baseBg)
        {
            // Fades between the card's base colour and a stronger red, 0.7 s each way with sine
            // easing, and repeats forever.
            var anim = new System.Windows.Media.Animation.ColorAnimation
            {
                From = baseBg,
                To = Color.FromArgb(70, 255, 60, 60),
                Duration = TimeSpan.FromSeconds(0.7),
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                }
            };

            // A fresh brush is animated directly through BeginAnimation, with no storyboard
            // involved.
            var brush = new SolidColorBrush(baseBg);
            card.Background = brush;
            brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
        }

        // ============================================================
        //  Encontra próximo evento
        // ============================================================
        private DateTime? GetNextEventTime(Dictionary<int, List<string>> schedule)
        {
            // Dictionary keys are weekday numbers compared with DayOfWeek, so 0 is Sunday and 6 is
            // Saturday; each value lists local times as "H:mm". Returns the earliest upcoming
            // occurrence across all days, or null when there are no times at all.
            DateTime now = DateTime.Now;
            DateTime? earliest = null;

            foreach (var daySched in schedule)
            {
                int target = daySched.Key;

                foreach (string timeStr in daySched.Value)
                {
                    // A string without ':' or with non-numeric parts throws from the index or from
                    // int.Parse; an hour above 23 or a minute above 59 throws from the DateTime
                    // constructor.
                    var parts = timeStr.Split(':');
                    int hour = int.Parse(parts[0]);
                    int min = int.Parse(parts[1]);

                    DateTime candidate = new DateTime(now.Year, now.Month, now.Day, hour, min, 0);

                    // Days forward to the target weekday, wrapped into 0..6. Example: now is
                    // Wednesday (3) and the target is Monday (1), so ((1 - 3) + 7) % 7 = 5 and the
                    // candidate moves to next Monday.
                    int diffDays = ((target - (int)now.DayOfWeek) + 7) % 7;
                    candidate = candidate.AddDays(diffDays);

                    // Only reached when the target is today (diffDays 0) and the time has passed;
                    // the candidate then moves to the same weekday next week. A time equal to now
                    // stays today.
                    if (candidate < now)
                        candidate = candidate.AddDays(7);

                    if (earliest == null || candidate < earliest)
                        earliest = candidate;
                }
            }

            return earliest;
        }

        // ============================================================
        //  Timer formatado
        // ============================================================
        private string FormatRemainingTime(int seconds)
        {
            // Example: 90061 s gives 1 day and 1 hour, shown as "1d 01h"; 3725 s gives "01:02:05";
            // 125 s gives "02:05". Once days appear, minutes and seconds are hidden.
            int days = seconds / 86400;
            int hours = (seconds % 86400) / 3600;
            int minutes = (seconds % 3600) / 60;
            int secs = seconds % 60;

            if (days >= 1)
                return $"{days}d {hours:D2}h";
            else if (seconds >= 3600)
                return $"{hours:D2}:{minutes:D2}:{secs:D2}";
            else
                return $"{minutes:D2}:{secs:D2}";
        }
    }

    // ============================================================
    //  Modelos
    // ============================================================
    public class EventoBruto
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        /// <summary>
        /// JSON text that CarregarEventos parses again into EventoInterno.
        /// </summary>
        public string Schedule { get; set; }
        public int Criador { get; set; }
        public string Date { get; set; }
        /// <summary>
        /// Only the value 1 marks an event to load.
        /// </summary>
        public int Ativo { get; set; }
    }

    public class EventoInterno
    {
        public string Name { get; set; }
        /// <summary>
        /// Keys are weekday numbers (0 = Sunday) and values are lists of "H:mm" times, as
        /// GetNextEventTime reads them.
        /// </summary>
        public Dictionary<int, List<string>> Schedule { get; set; }
    }

    public class EventoSimplificado
    {
        public string Nome { get; set; }
        public Dictionary<int, List<string>> Schedule { get; set; }
    }
}
