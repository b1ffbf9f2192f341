/*
 * Part of the stand-in host (not Revit): builds a small in-memory project for the add-in to work
 * on: walls and doors with parameters, a wall schedule, three sheets with A1/A3 title blocks and a
 * sheet set, a 3D view type, warnings, one imported and one linked CAD file, and an unplaced room.
 */
using System;
using Autodesk.Revit.DB;

namespace RevitOps.StandInHost
{
    public static class DemoModel
    {
        public static readonly FailureDefinitionId OverlapWarning = new FailureDefinitionId(new Guid("4f0bba25-e17f-480a-a763-d97d184be18a"));
        public static readonly FailureDefinitionId DuplicateInstances = new FailureDefinitionId(new Guid("6e1efefe-c8e0-483d-8482-150b9f1b21a5"));

        public static Document Create(string title = "Demo Project", string? path = null)
        {
            var doc = new Document(title, path ?? $"/tmp/{title}.rvt");
            doc.ProjectInformation!.Number = "P1234";
            doc.ProjectInformation.OrganizationName = "ARC";

            var wallType = new ElementType(doc, "Basic Wall", "Generic - 200mm", BuiltInCategory.OST_Walls);
            wallType.AddParameter("Type Mark", StorageType.String, "W1");
            wallType.AddParameter("Width", StorageType.Double, 200 / 304.8, isReadOnly: true, spec: SpecTypeId.Length);
            var walls = new Element[3];
            for (int i = 0; i < walls.Length; i++)
            {
                var wall = walls[i] = new Element(doc, "Wall", BuiltInCategory.OST_Walls) { TypeId = wallType.Id };
                wall.AddParameter("Mark", StorageType.String, $"W-{i + 1:00}");
                wall.AddParameter("Comments", StorageType.String, string.Empty);
                wall.AddParameter("Unconnected Height", StorageType.Double, 3000 / 304.8, spec: SpecTypeId.Length);
                wall.AddParameter("Room Bounding", StorageType.Integer, 1, spec: SpecTypeId.Boolean.YesNo);
                wall.AddParameter("Length", StorageType.Double, (4000 + 1000 * i) / 304.8, isReadOnly: true, spec: SpecTypeId.Length);
                wall.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(i * 10, 0, 0), Max = new XYZ(i * 10 + 5, 1, 10) };
            }

            var doorFamily = new Family(doc, "Single-Flush", BuiltInCategory.OST_Doors);
            var doorSymbol = new FamilySymbol(doorFamily, "0915 x 2134mm") { IsActive = true };
            doorSymbol.Geometry.Add(new Solid(6, 12));
            for (int i = 0; i < 2; i++)
            {
                var door = new FamilyInstance(doorSymbol);
                door.AddParameter("Mark", StorageType.String, $"D-{i + 1:00}");
                door.AddParameter("Fire Rating", StorageType.String, "EI30");
            }

            var schedule = new ViewSchedule(doc, "Wall Schedule");
            schedule.Show(walls);
            schedule.Definition.AddField(walls[0].LookupParameter("Mark")!.Id);
            schedule.Definition.AddField(walls[0].LookupParameter("Comments")!.Id);

            var titleBlockFamily = new Family(doc, "A1 Metric", BuiltInCategory.OST_TitleBlocks);
            var a1 = new FamilySymbol(titleBlockFamily, "A1");
            var a3Family = new Family(doc, "A3 Metric", BuiltInCategory.OST_TitleBlocks);
            var a3 = new FamilySymbol(a3Family, "A3");
            var sheets = new[]
            {
                AddSheet(doc, "A101", "Ground Floor Plan", a1, 841, 594),
                AddSheet(doc, "A102", "First Floor Plan", a1, 841, 594),
                AddSheet(doc, "A201", "Sections", a3, 420, 297),
            };
            new ViewSheetSet(doc, "Planning Issue", new View[] { sheets[0], sheets[1] });

            new ViewFamilyType(doc, "3D View", ViewFamily.ThreeDimensional);
            new ImportInstance(doc, "site-survey.dwg", isLinked: false);
            new ImportInstance(doc, "structure.dwg", isLinked: true);
            new SpatialElement(doc, "Store", 0, null);

            doc.AddWarning(new FailureMessage(OverlapWarning, "Highlighted walls overlap. One of them may be ignored when Revit finds room boundaries.")
                .SetFailingElements(new[] { walls[0].Id, walls[1].Id }));
            doc.AddWarning(new FailureMessage(DuplicateInstances, "There are identical instances in the same place. This will result in double counting in schedules.")
                .SetFailingElements(new[] { walls[2].Id }));
            doc.AddWarning(new FailureMessage(new FailureDefinitionId(Guid.NewGuid()), "Room is not in a properly enclosed region"));
            return doc;
        }

        private static ViewSheet AddSheet(Document doc, string number, string name, FamilySymbol titleBlock, double widthMm, double heightMm)
        {
            var sheet = new ViewSheet(doc, number, name);
            var block = new FamilyInstance(titleBlock, sheet);
            block.AddParameter("Sheet Width", StorageType.Double, widthMm / 304.8, isReadOnly: true, spec: SpecTypeId.Length, builtIn: BuiltInParameter.SHEET_WIDTH);
            block.AddParameter("Sheet Height", StorageType.Double, heightMm / 304.8, isReadOnly: true, spec: SpecTypeId.Length, builtIn: BuiltInParameter.SHEET_HEIGHT);
            return sheet;
        }
    }
}
