namespace LanvaRix.CAD.Model
{
    /// <summary>
    /// The file kinds a drawing can be kept as.
    /// </summary>
    public enum DrawingFormat
    {
        Dwg,
        Dxf
    }
}
