/*
 * Runs one generation: it checks the theme, estimates the cost locally, posts the request,
 * refreshes the balance when the server reports a charge, and writes the returned text to a DOCX
 * in a new temp folder. While a call runs, its linked cancellation source sits in _run under
 * _gate, and that is how CancelGeneration reaches it. Progress goes 5, 25, 50, 85.
 */
using System.Net;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Generation;

/// <summary>
/// Генерация работы: оценка стоимости на месте по объёму запроса, затем POST /api/generation/generate
/// (сервер списывает ту же оценку или отказывает с insufficient_balance) и запись результата во
/// временный DOCX.
/// </summary>
public sealed class WorkflowOrchestrator(
    ApiClient api,
    IExportService export,
    TokenPricingOptions pricing,
    IBallotBalanceRefreshSignal balance) : IWorkflowOrchestrator
{
    private readonly object _gate = new();
    /// <summary>
    /// The source of the call now running, or null; it is set and cleared under _gate.
    /// </summary>
    private CancellationTokenSource? _run;

    public Task<int> EstimateCostAsync(GenerationRequest request) => Task.FromResult(Estimate(request));

    /// <summary>
    /// Символы темы, запроса и текста файлов → токены (CharsPerToken символов на токен) → баллы
    /// (BallotsPer1000Tokens за 1000 токенов, с округлением вверх), но не меньше MinimumBallots.
    /// Сервер считает так же.
    /// </summary>
    private int Estimate(GenerationRequest request)
    {
        // The sum is a long so that three long texts cannot overflow int. Example: 40 + 500 + 260
        // = 800 chars at CharsPerToken 4 gives (800 + 3) / 4 = 200 tokens. At 10 ballots per 1000
        // tokens that makes 2, and a MinimumBallots of 5 raises it to 5. A zero or negative
        // CharsPerToken counts as 1.
        var chars = (long)request.Theme.Length + request.RequestText.Length + request.AdditionalInfo.Length;
        var tokens = (chars + Math.Max(1, pricing.CharsPerToken) - 1) / Math.Max(1, pricing.CharsPerToken);
        var ballots = (int)Math.Ceiling(tokens * pricing.BallotsPer1000Tokens / 1000m);
        return Math.Max(pricing.MinimumBallots, ballots);
    }

    public async Task<GenerationResult> GenerateAsync(GenerationRequest request, IProgress<int> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Linked, so either the caller's token or CancelGeneration cancels the run.
        using var run = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_gate)
            _run = run;

        // Без ConfigureAwait(false): сигнал обновления баланса и продолжение вызывающего кода
        // остаются в его контексте (поток UI).
        try
        {
            var token = run.Token;
            progress.Report(5);
            if (string.IsNullOrWhiteSpace(request.Theme))
                throw new InvalidOperationException("Укажите тему работы.");
            // The local cost only appears in the insufficient-balance message.
            var cost = Estimate(request);
            var work = BuildWorkRequest(request);

            progress.Report(25);
            token.ThrowIfCancellationRequested();
            progress.Report(50);
            var response = await PostAsync(request, work, cost, token);
            if (response.ChargedBallots > 0)
                balance.RequestRefresh();
            // A cancellation that arrives during the post is noticed here, after the balance
            // refresh.
            token.ThrowIfCancellationRequested();

            progress.Report(85);
            var text = response.GeneratedText ?? string.Empty;
            var path = TempDocxPath(request);
            var student = new Student { FullName = request.StudentName, Group = request.StudentGroup, Direction = request.StudentDirection };
            var teacher = new Teacher { FullName = request.TeacherName, Position = request.TeacherPosition, Faculty = request.TeacherFaculty };
            // The export takes no token, so once started it runs to the end.
            await export.ExportAsync(path, ExportFormat.Docx, student, teacher, work, text);
            // Progress<T> доставляет значение через Post в контекст вызывающего; Yield ставит возврат
            // в ту же очередь после отчёта 85, так что итоговый статус вызывающего всегда последний.
            // 100 не сообщается: вызывающий ставит его сам по возвращении.
            await Task.Yield();
            return new GenerationResult { GeneratedText = text, TempDocxPath = path };
        }
        finally
        {
            lock (_gate)
            {
                // A later overlapping call may have replaced _run, so only this call's own source
                // is cleared. The clearing happens before the using disposes it, so
                // CancelGeneration never reaches a disposed source.
                if (ReferenceEquals(_run, run))
                    _run = null;
            }
        }
    }

    public void CancelGeneration()
    {
        lock (_gate)
            _run?.Cancel();
    }

    private async Task<GenerateResponse> PostAsync(GenerationRequest request, WorkRequest work, int cost, CancellationToken token)
    {
        // Serialized with ApiClient's camelCase options, e.g. "theme" and "universityName".
        // University, faculty and city come from work, as resolved by BuildWorkRequest.
        var body = new
        {
            request.Theme,
            request.WorkType,
            request.Discipline,
            request.RequestText,
            request.AdditionalInfo,
            request.TemplateName,
            request.AiModelId,
            request.StudentName,
            request.StudentGroup,
            request.StudentDirection,
            request.TeacherName,
            request.TeacherPosition,
            work.UniversityName,
            work.FacultyName,
            work.City
        };

        GenerateResponse response;
        try
        {
            response = await api.PostAsync<GenerateResponse>("/api/generation/generate", body, token);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.PaymentRequired)
        {
            // HTTP 402 and a reply with "insufficient_balance" end in the same message; other
            // failed status codes propagate as HttpRequestException.
            throw InsufficientBalance(cost);
        }

        if (response.Success)
            return response;
        if (response.ErrorMessage == "insufficient_balance")
            throw InsufficientBalance(cost);
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.ErrorMessage)
            ? "сервер не выполнил генерацию."
            : response.ErrorMessage);
    }

    private static InvalidOperationException InsufficientBalance(int cost) =>
        new($"Недостаточно баллов (нужно {cost}). Пополните баланс.");

    private static WorkRequest BuildWorkRequest(GenerationRequest request)
    {
        var work = new WorkRequest
        {
            WorkType = request.WorkType,
            Discipline = request.Discipline,
            Theme = request.Theme,
            RequestText = request.RequestText
        };
        // ApplyToWorkRequest receives work together with the selected and custom university data;
        // PostAsync and the title page then read UniversityName, FacultyName and City from work.
        new UniversityTitlePageSettings
        {
            SelectedUniversity = request.SelectedUniversity,
            UniversityName = request.CustomUniversityName,
            FacultyName = request.CustomFacultyName,
            City = request.CustomCity
        }.ApplyToWorkRequest(work);
        return work;
    }

    /// <summary>Отдельная временная папка на каждую генерацию; имя файла — тип и тема работы.</summary>
    private static string TempDocxPath(GenerationRequest request)
    {
        // A 70-character name is cut to 60 and trailing spaces are trimmed. Every character
        // invalid in file names on this system, such as ':' on Windows, becomes '_'.
        var name = $"{request.WorkType} {request.Theme}".Trim();
        if (name.Length > 60)
            name = name[..60].TrimEnd();
        var invalid = Path.GetInvalidFileNameChars();
        name = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // A new GUID folder per call keeps two generations with the same type and theme from
        // overwriting each other.
        var folder = Path.Combine(Path.GetTempPath(), "ZenveVan", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name + ".docx");
    }

    /// <summary>
    /// Read with case-insensitive web options; missing JSON fields keep their defaults, so
    /// ChargedBallots is 0 and GeneratedText is null.
    /// </summary>
    private sealed class GenerateResponse
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string? GeneratedText { get; set; }
        public int ChargedBallots { get; set; }
    }
}
