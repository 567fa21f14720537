// Part of the stand-in for the cloud-drive server (see Program.cs): the gRPC service's membership
// RPCs, which answer unpaid.
using System.Security.Cryptography;
using System.Text;
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using StringValue = CloudDriveSrv.Protos.StringValue;

namespace CloudDriveFileSrv;

/// <summary>
/// This part: membership (a billing service: a plain stand-in that answers unpaid). The plans come
/// from the settings; no call sets a plan: codes and coupons are refused, a priced plan gets payment
/// info whose payment never completes, and the balance stays 0.
/// </summary>
public partial class FileSrv
{
    public sealed class PlanSetting
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public double Price { get; set; }
        public double? OriginalPrice { get; set; }
        public string DurationDescription { get; set; } = "";
        public string FontAwesomeIcon { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public RoleSetting[] Roles { get; set; } = [];
    }

    public sealed class RoleSetting
    {
        public string RoleName { get; set; } = "";
        public string Description { get; set; } = "";
        public int? Value { get; set; }
    }

    private static PlanSetting[] Plans(ServerCallContext context) =>
        Service<IConfiguration>(context).GetSection("Plans").Get<PlanSetting[]>() ?? [];

    private static RpcException Refused(string message) => new(new Status(StatusCode.FailedPrecondition, message));

    public override Task<GetCloudDrivePlansResult> GetCloudDrivePlans(Empty request, ServerCallContext context)
    {
        sessions.Require(context);
        var result = new GetCloudDrivePlansResult();
        foreach (var p in Plans(context))
        {
            var plan = new CloudDrivePlan
            {
                Id = p.Id, Name = p.Name, Description = p.Description, Price = p.Price,
                DurationDescription = p.DurationDescription, FontAwesomeIcon = p.FontAwesomeIcon, IsActive = p.IsActive,
            };
            if (p.OriginalPrice is { } original) plan.OriginalPrice = original;
            foreach (var r in p.Roles)
            {
                var role = new AccountRole { RoleName = r.RoleName, Description = r.Description };
                if (r.Value is { } value) role.Value = value;
                plan.PlanRoles.Add(role);
            }
            result.Plans.Add(plan);
        }
        return Task.FromResult(result);
    }

    /// <summary>Never sets a plan: a priced plan gets payment info whose payment never completes.</summary>
    public override Task<JoinPlanResult> JoinPlan(JoinPlanRequest request, ServerCallContext context)
    {
        var user = sessions.Require(context).User;
        var plan = Plans(context).FirstOrDefault(p => p.Id == request.PlanId)
            ?? throw new RpcException(new Status(StatusCode.NotFound, "No such plan"));
        if (!plan.IsActive) throw Refused("This plan is not available");
        if (!string.IsNullOrWhiteSpace(request.CouponCode)) throw Invalid("Invalid or expired coupon code");
        log.LogInformation("{User} asked to join plan {Plan}; it stays unpaid", user, plan.Id);
        if (plan.Price <= 0) return Task.FromResult(new JoinPlanResult { Success = false });
        var payment = new PaymentInfo
        {
            UserId = user, PlanId = plan.Id, CouponCode = request.CouponCode ?? "",
            MachineId = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)))[..16],
            CheckCode = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
        };
        payment.PaymentMethods["alipay"] = Service<IConfiguration>(context)["PaymentUrl"] ?? "https://payment.invalid/checkout";
        return Task.FromResult(new JoinPlanResult { Success = false, PaymentInfo = payment });
    }

    public override Task<CheckActivationCodeResult> CheckActivationCode(StringValue request, ServerCallContext context)
    {
        sessions.Require(context);
        // Every activation code is refused in this stub, and ActivatePlan and CheckCouponCode
        // below refuse likewise, whereas a real billing service accepts the codes it has issued.
        throw Invalid("Invalid activation code");
    }

    public override Task<JoinPlanResult> ActivatePlan(StringValue request, ServerCallContext context)
    {
        sessions.Require(context);
        throw Invalid("Invalid activation code");
    }

    public override Task<CouponCodeResult> CheckCouponCode(CheckCouponCodeRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        throw Invalid("Invalid or expired coupon code");
    }

    public override Task<BalanceLogResult> GetBalanceLog(Empty request, ServerCallContext context)
    {
        sessions.Require(context);
        return Task.FromResult(new BalanceLogResult());
    }

    /// <summary>The same code for the same user: derived from the user name.</summary>
    public override Task<StringValue> GetReferralCode(Empty request, ServerCallContext context)
    {
        var user = sessions.Require(context).User;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(user.ToLowerInvariant()));
        return Task.FromResult(new StringValue { Value = "R" + Convert.ToHexString(hash)[..8] });
    }

    /// <summary>Checks the request, then refuses: the balance is always 0.</summary>
    public override Task<Empty> TransferBalance(TransferBalanceRequest request, ServerCallContext context)
    {
        var account = Me(context);
        if (string.IsNullOrWhiteSpace(request.ToUserName)) throw Invalid("A recipient is required");
        if (!store.Accounts.ContainsKey(request.ToUserName.Trim())) throw new RpcException(new Status(StatusCode.NotFound, "No such user"));
        if (request.Amount <= 0) throw Invalid("The amount must be more than 0");
        lock (account) CheckPassword(account, request.Password);
        throw Refused("Insufficient balance");
    }

    public override Task<CloudMemberships> GetCloudMemberships(FileRequest request, ServerCallContext context)
    {
        sessions.Require(context);
        return Task.FromResult(new CloudMemberships());
    }
}
