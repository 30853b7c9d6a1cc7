// The data layer's own entity namespace; IntegratedSystemServices.cs imports it.
namespace LorveVo.Data.Entities;
