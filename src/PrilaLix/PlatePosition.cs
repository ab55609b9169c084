using System;
using System.Text.RegularExpressions;

namespace PrilaLix;


public class PlatePosition
{
    private const int IndexIs1Based = 1;

    /// <summary>
    /// Row 1 maps to 'A', so row 2 column 3 reads "B3".
    /// </summary>
    public string WellId => $"{Convert.ToChar('A' + Row - IndexIs1Based)}{Column}";

    public int Row { get; set; }
    public int Column { get; set; }
    public int Position { get; set; }

    /// <summary>
    ///     Initializes a new instance of the <see cref="PlatePosition" /> class.
    /// </summary>
    /// <param name="row">The row.</param>
    /// <param name="column">The column.</param>
    /// <param name="platePosition">The plate position.</param>
    private PlatePosition(int row, int column, int platePosition)
    {
        Row = row;
        Column = column;
        Position = platePosition;
    }

    /// <summary>
    ///     Creates a <see cref="PlatePosition" /> from the chip position.
    /// </summary>
    /// <param name="chipPosition">The chip position.</param>
    /// <param name="plateType">The plate type.</param>
    /// <param name="isRightSideTarget48">Target48 can be duplicated, so this setting distinguishes between the 2 positions</param>
    public static PlatePosition FromChipPosition(int chipPosition, PlateType plateType, bool isRightSideTarget48)
    {
        var columnShift = ColumnShiftSize.NoShift;
        if (isRightSideTarget48)
        {
            // Only a 48-well plate has a right-hand half, so the shift is refused for any other
            // size.
            if (plateType != PlateType.WellPlate48)
                throw new InvalidOperationException("Only Target48 plates can be right shifted.");

            columnShift = ColumnShiftSize.Target48;
        }

        // The tuple comes back as (x, y), so x is the column and y the row.
        var (column, row) = AsXYCoordinates(chipPosition, plateType);
        var platePosition = AsPlatePosition(row, column, chipPosition, plateType);

        // For a right-hand WellPlate48 target the column is shifted by ColumnShiftSize.Target48
        // but Position is not, so Position still counts within the unshifted 6-wide grid.
        return new PlatePosition(row, column + columnShift, platePosition);
    }

    public static PlatePosition FromChipPosition(int chipPosition, PlateType plateType) =>
        FromChipPosition(chipPosition, plateType, false);

    /// <summary>
    ///     Creates a <see cref="PlatePosition" /> from alpha numeric coordinates.
    /// </summary>
    /// <param name="coordinates">The coordinates. (A1, b3, ...).</param>
    public static PlatePosition FromAlphaNumericCoordinates(string coordinates)
    {
        if (coordinates == null)
            throw new ArgumentNullException(nameof(coordinates), $"Null is not allowed for {nameof(coordinates)}.");

        // Upper-casing lets lower-case labels such as "b3" match the pattern and keeps the row
        // arithmetic relative to 'A'.
        coordinates = coordinates.ToUpper();
        var regex = new Regex("^[A-Z][0-9]{1,2}$");

        if (!regex.IsMatch(coordinates)) throw new ArgumentException($"Invalid format, {coordinates}", nameof(coordinates));

        var row = coordinates[0] - 'A' + IndexIs1Based;

        // The regex has already limited the text after the letter to one or two digits, so the
        // parse cannot overflow; "A0" and "A00" parse to 0 and are rejected below.
        int.TryParse(coordinates.Substring(1), out var column);

        if (column < 1) throw new ArgumentException($"Invalid column, {coordinates}", nameof(coordinates));

        // Position assumes a 12-column layout whatever the letter, so "B3" gives 3 + 12 * 1 = 15.
        var chipPosition = column + 12 * (row - 1);

        return new PlatePosition(row, column, chipPosition);
    }

    public override string ToString()
    {
        return WellId;
    }

    /// <summary>
    ///     converts to XY coordinates
    /// </summary>
    /// <param name="position">Plate Position.</param>
    /// <param name="plateType">The plate type (WP96, WP384)</param>
    /// <returns>X and Y coordinates of the position</returns>
    private static (int x, int y) AsXYCoordinates(int position, PlateType plateType)
    {
        int XCoordinate(int width)
        {
            // Positions count from 1, so they are shifted to 0 before dividing; on a 6-wide plate
            // position 8 gives column 2 and row 2.
            return (position - IndexIs1Based) % width + IndexIs1Based;
        }

        int YCoordinate(int width)
        {
            return (position - IndexIs1Based) / width + IndexIs1Based;
        }

        switch (plateType)
        {
            case PlateType.WellPlate48:
                return (XCoordinate(6), YCoordinate(6));

            case PlateType.WellPlate96:
                return (XCoordinate(12), YCoordinate(12));

            case PlateType.WellPlate192:
                return (XCoordinate(24), YCoordinate(24));

            case PlateType.WellPlate384:
                return (XCoordinate(24), YCoordinate(24));

            // Unknown plate types yield row 0 and column 0, which WellId renders as the character
            // before 'A' followed by 0.
            default:
                return (0, 0);
        }
    }

    private static int AsPlatePosition(int row, int column, int chipPosition, PlateType plateType)
    {
        switch (plateType)
        {
            case PlateType.WellPlate48:
                return (row - 1) * 6 + column;

            case PlateType.WellPlate96:
                return chipPosition;

            case PlateType.WellPlate192:
                // For WellPlate192 the column comes from a 24-wide grid and Position is counted
                // with the same 24-wide rows.
                return (row - 1) * 24 + column;

            case PlateType.WellPlate384:
                return chipPosition;

            default:
                return 0;
        }
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="PlatePosition" /> class.
    /// </summary>
    /// <param name="pos">The position.</param>
    /// <param name="type">The WellPlate Type.</param>
    [Obsolete("Use FromPosition or FromAlphaNumericCoordinates instead depending on the use case")]
    public PlatePosition(int pos, PlateType type)
    {
        // Always unshifted, since the two-argument overload passes false for the right-side flag.
        var platePosition = FromChipPosition(pos, type);
        Position = platePosition.Position;
        Column = platePosition.Column;
        Row = platePosition.Row;
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="PlatePosition" /> class.
    /// </summary>
    /// <param name="pos">The position.</param>
    /// <param name="type">The plate Type.</param>
    [Obsolete("Use FromPosition or FromAlphaNumericCoordinates instead depending on the use case")]
    public PlatePosition(string pos, PlateType type)
    {
        // Non-numeric text is rejected here before any conversion is attempted.
        var result = int.TryParse(pos, out var intPos);
        if (!result) throw new ArgumentException($"Invalid position, {pos}", nameof(pos));

        var platePosition = FromChipPosition(intPos, type);
        Position = platePosition.Position;
        Row = platePosition.Row;
        Column = platePosition.Column;
    }
}
