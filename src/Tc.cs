namespace FoxTerm.Services;

/// <summary>Telnet command and option codes (RFC 854, 856, 857, 858, 1091, 1073).</summary>
internal enum Tc : byte
{
    BINARY = 0,
    ECHO = 1,
    SGA = 3,
    TTYPE = 24,
    NAWS = 31,
    SE = 240,
    NOP = 241,
    SB = 250,
    WILL = 251,
    WONT = 252,
    DO = 253,
    DONT = 254,
    IAC = 255
}
