// Stand-in for the product's API server (see README): the teacher and work-type dictionaries (seeded from Data/dictionaries.json).
using System.Text.Json;

namespace ZenveVan.ApiStub;

public sealed class StubTeacher
{
    public int Id { get; set; }
    public string FullName { get; set; } = "";
    public string Position { get; set; } = "";
    public string Faculty { get; set; } = "";
    public string University { get; set; } = "";
}

public sealed class StubWorkType
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Structure { get; set; } = "";
}

public sealed partial class StubStore
{
    private sealed class DictionarySeed
    {
        public List<StubTeacher> Teachers { get; set; } = [];
        public List<StubWorkType> WorkTypes { get; set; } = [];
    }

    private DictionarySeed? _dictionaries;

    /// <summary>Use under <see cref="Gate"/>.</summary>
    public List<StubTeacher> Teachers => Dictionaries().Teachers;

    /// <summary>Use under <see cref="Gate"/>.</summary>
    public List<StubWorkType> WorkTypes => Dictionaries().WorkTypes;

    /// <summary>Adds an approved teacher (an existing one with the same name and university is returned instead).</summary>
    public StubTeacher AddTeacher(string fullName, string position, string faculty, string university)
    {
        lock (Gate)
        {
            var existing = Teachers.FirstOrDefault(t =>
                string.Equals(t.FullName, fullName.Trim(), StringComparison.OrdinalIgnoreCase) &&
                string.Equals(t.University, university.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
                return existing;
            var teacher = new StubTeacher
            {
                Id = Teachers.Count == 0 ? 1 : Teachers.Max(t => t.Id) + 1,
                FullName = fullName.Trim(),
                Position = position.Trim(),
                Faculty = faculty.Trim(),
                University = university.Trim()
            };
            Teachers.Add(teacher);
            return teacher;
        }
    }

    /// <summary>Adds an approved work type (an existing one with the same name is returned instead).</summary>
    public StubWorkType AddWorkType(string name, string structure)
    {
        lock (Gate)
        {
            var existing = WorkTypes.FirstOrDefault(w => string.Equals(w.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
                return existing;
            var workType = new StubWorkType
            {
                Id = WorkTypes.Count == 0 ? 1 : WorkTypes.Max(w => w.Id) + 1,
                Name = name.Trim(),
                Structure = structure.Trim()
            };
            WorkTypes.Add(workType);
            return workType;
        }
    }

    private DictionarySeed Dictionaries()
    {
        lock (Gate)
        {
            if (_dictionaries is not null)
                return _dictionaries;
            var path = Path.Combine(AppContext.BaseDirectory, "Data", "dictionaries.json");
            var seed = JsonSerializer.Deserialize<DictionarySeed>(File.ReadAllText(path), JsonSerializerOptions.Web) ?? new DictionarySeed();
            for (var i = 0; i < seed.Teachers.Count; i++)
                seed.Teachers[i].Id = i + 1;
            for (var i = 0; i < seed.WorkTypes.Count; i++)
                seed.WorkTypes[i].Id = i + 1;
            return _dictionaries = seed;
        }
    }
}
