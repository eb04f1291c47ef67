namespace CymeLio.Core.Models;

public sealed record WorkerGroup : FactoryEntity
{
    public long PartId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>Thành viên của nhóm; IsDeleted = 1 khi tạm nghỉ.</summary>
public sealed record WorkerGroupDetail : FactoryEntity
{
    public long WorkerGroupId { get; set; }
    public long WorkerId { get; set; }
}
