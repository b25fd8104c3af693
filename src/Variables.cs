/*
 * Declares enums of fixed integer values and one plain data struct, Tile; none of them holds any
 * logic.
 */
namespace Melvinix
{
    public enum LinksLimit
    {
        open = 0,
        close = 1
    };

    public enum FormatNotice
    {
        html = 0,
        pdf = 1,
        rtf = 2,
        xml = 3,
        dc = 4,
        xls = 5
    };

    public enum DublinCore
    {
        Instanciation = 0,
        Contenu = 1,
        Propriétés_Intellectuelles = 2,
        AML = 3
    };

    public enum FileType
    {
        image = 0,
        document = 1,
        media = 2
    };

    public enum TileGroup
    {
        Cabinets = 0,
        Numerisations = 1
    };

    /// <summary>
    /// Numbering starts at 1, so a default-initialised CorrectionStatus has the value 0 and equals
    /// none of the named members.
    /// </summary>
    public enum CorrectionStatus
    {
        Propose = 1,
        Execute = 2,
        Reject = 3
    };
    public enum Styles
    {
        normal = 0,
        grand = 1,
        petit = 2,
        gras = 3,
        italique = 4,
        indice = 5,
        exposant = 6,
        majuscules = 7
    };

    /// <summary>
    /// A value type of four strings; a default Tile has every field null.
    /// </summary>
    public struct Tile
    {
        public string Name;
        public string Label;
        public string Color;
        public string srNumID;
    }
}
