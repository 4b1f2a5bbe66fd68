/*
 * Holds account details with the time they were checked, and an exception type that carries only a
 * message.
 */
using System;

namespace Remotely.Agent.Tray;

public sealed class ObdaDorAccountInfo
{
    public string Nome { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string EmpresaNome { get; set; } = string.Empty;
    public string EmpresaSlug { get; set; } = string.Empty;
    public string Plano { get; set; } = string.Empty;
    public string PlanoNome { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the string properties above, this has no default and can be null.
    /// </summary>
    public string Papel { get; set; }

    public bool AcessoRemoto { get; set; }

    public bool Offline { get; set; }

    public DateTimeOffset VerificadoEm { get; set; }
}

public sealed class ObdaDorLoginException : Exception
{
    public ObdaDorLoginException(string message) : base(message)
    {
    }
}
