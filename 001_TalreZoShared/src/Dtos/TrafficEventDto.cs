/*
 * Immutable record of one observed traffic event, with its hit count.
 */
using System;

namespace TalreZo.Shared.Dtos;

public sealed record TrafficEventDto(
    long Id,
    string SourceIp,
    int DestPort,
    string Protocol,
    string Action,
    DateTime TimestampUtc,
    int HitCount);
