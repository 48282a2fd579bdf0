namespace RalteRel.Printing.EscPos;

/// <summary>How the paper is cut after a job.</summary>
public enum CutMode
{
    Full,
    Partial
}
