/*
 * A page of notifications: content, totals and an optional pageable that holds the page number.
 */
using System;
using System.Collections.Generic;

namespace Ralvelia.Models;

public class NotificationListResponse
{
    public List<NotificationDto> Content { get; set; } = [];
    public int TotalElements { get; set; }
    public int TotalPages { get; set; }
    public NotificationPageable? Pageable { get; set; }
}

public class NotificationPageable
{
    public int PageNumber { get; set; }
}

public class NotificationDto
{
    public long? Id { get; set; }
    public long NotificationId { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string? Content { get; set; }
    /// <summary>
    /// CreatedDate is non-nullable, so it becomes DateTime.MinValue when absent, while UpdatedDate
    /// and AlreadyReadAt stay null.
    /// </summary>
    public DateTime CreatedDate { get; set; }
    public DateTime? UpdatedDate { get; set; }
    public long? UserId { get; set; }
    public bool AlreadyRead { get; set; }
    public DateTime? AlreadyReadAt { get; set; }
}
