namespace ZENVEVAN.Core.Helpers;

/// <summary>Замена, освобождение и отмена CancellationTokenSource в поле под общей блокировкой.</summary>
public static class CancellationTokenSourceSwap
{
    /// <summary>Кладёт в поле новый источник, отменяет и освобождает прежний; возвращает новый.</summary>
    public static CancellationTokenSource Replace(ref CancellationTokenSource? field, object gate)
    {
        lock (gate)
        {
            var previous = field;
            var created = new CancellationTokenSource();
            field = created;
            CancelAndDispose(previous);
            return created;
        }
    }

    /// <summary>Освобождает owned и очищает поле, только если в поле всё ещё лежит owned.</summary>
    public static void Release(ref CancellationTokenSource? field, object gate, CancellationTokenSource owned)
    {
        lock (gate)
        {
            if (!ReferenceEquals(field, owned))
                return;
            field = null;
            owned.Dispose();
        }
    }

    /// <summary>Забирает источник из поля, отменяет и освобождает его.</summary>
    public static void CancelAndDispose(ref CancellationTokenSource? field, object gate)
    {
        lock (gate)
        {
            var current = field;
            field = null;
            CancelAndDispose(current);
        }
    }

    private static void CancelAndDispose(CancellationTokenSource? source)
    {
        if (source is null)
            return;
        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Уже освобождён владельцем — отменять нечего.
        }
        finally
        {
            source.Dispose();
        }
    }
}
