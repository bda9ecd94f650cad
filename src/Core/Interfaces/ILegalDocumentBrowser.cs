namespace ZENVEVAN.Core.Interfaces;

/// <summary>Открывает юридические документы в браузере.</summary>
public interface ILegalDocumentBrowser
{
    void OpenOffer();

    void OpenPrivacy();
}
