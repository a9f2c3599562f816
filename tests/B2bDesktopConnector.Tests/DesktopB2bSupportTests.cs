using brarilia.B2bDesktopConnector.Services;

namespace brarilia.B2bDesktopConnector.Tests;

public class DesktopB2bSupportTests
{
    [Theory]
    [InlineData("12/12/2026", "10/12/2026", true)]
    [InlineData("10/12/2026", "10/12/2026", false)]
    [InlineData("2026-12-12", "10/12/2026", false)]
    [InlineData("12/12/2026", "", false)]
    public void IsLate_compares_calendar_days_of_valid_dates(string chegada, string previsao, bool late) =>
        Assert.Equal(late, DesktopB2bSupport.IsLate(chegada, previsao));

    [Theory]
    [InlineData("As notas foram processadas com sucesso. Ocorreram os seguintes erros", true)]
    [InlineData("Ocorreram os seguintes erros: NF 1", false)]
    [InlineData("<p>sem grid</p>", true)]
    [InlineData("<input name=\"gvEntrega$ctl02$chkEnviar\">", false)]
    public void DetectSuccess_reads_the_portal_verdict(string html, bool success) =>
        Assert.Equal(success, DesktopB2bSupport.DetectSuccess(html).success);

    [Theory]
    [InlineData("http://portal/Portal/Login.aspx", "", true)]
    [InlineData("http://portal/Entrega.aspx", "<a href=\"Login.aspx\">Sair</a>", true)]
    [InlineData("http://portal/Entrega.aspx", "<a href=\"Login.aspx\">Sair</a><form action=\"?contextId=1\">", false)]
    public void IsLoginPage_spots_the_login_by_url_or_by_a_body_without_context(string url, string html, bool login) =>
        Assert.Equal(login, DesktopB2bSupport.IsLoginPage(new Uri(url), html));
}
