/*
 * Holds the state of the Blazor page routed at /membership: the account status, chosen plan and
 * payment info, which start null, plus boolean flags, all starting false, that show or hide modals
 * and panels and mark which request is running.
 */
using Grpc.Net.Client;
using Grpc.Net.Client.Web;
using CloudDriveSrv.Protos;
using System;
using Google.Protobuf.WellKnownTypes;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using TinyPinyin;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using System.Net.Http.Json;

namespace CloudDriveModern.Pages
{
    [Route("/membership")]
    public partial class Membership : ComponentBase, IDisposable
    {
        /// <summary>
        /// Has no initializer, so it stays null until assigned, and any read before then must
        /// handle null.
        /// </summary>
        CloudDriveSrv.Protos.AccountStatusResult AccountStatus;
        
        private bool activationSuccess = false;
        /// <summary>
        /// Each isProcessing flag here and below is named for one action: activation, coupon,
        /// referral, plan, Alipay, transfer or activation confirmation.
        /// </summary>
        private bool isProcessingActivation = false;
        
        // 阿里云盘推广弹出框状态控制
        private bool showAliyunPromotionModal = false;
        
        // 115网盘推广弹出框状态控制
        private bool showCloud115PromotionModal = false;
        
        // 控制是否显示所有权益
        private bool showAllPlanBenefits = false;

        // 选中的会员计划
        private CloudDriveSrv.Protos.CloudDrivePlan selectedPlan = null;
        
        // 控制是否显示支付选项
        private bool paymentMode = false;

        // 卡密验证相关状态
        private bool couponSuccess = false;
        private bool isProcessingCoupon = false;
        private double couponDiscount = 0;

        // 支付控制
        private bool showPaymentPanel = false;
        private bool isProcessingReferral = false;
        /// <summary>
        /// Null until set, like selectedPlan, so it must be checked before use.
        /// </summary>
        private CloudDriveSrv.Protos.PaymentInfo paymentInfo = null;
        private bool showPaymentOptions = false; // 控制是否显示卡密/邀请码选项
        private bool paymentClicked = false; // 控制支付周期选择后是否已点击
        private bool isProcessingPlan = false;
        
        // 支付宝支付相关
        private bool isProcessingAlipay = false;
        
        // 查看交易明细弹出框状态控制
        private bool showBalanceLogModal = false;
        /// <summary>
        /// Kept apart from showBalanceLogModal, so the modal can be open while its log is still
        /// loading.
        /// </summary>
        private bool isLoadingBalanceLog = false;
        
        // 转移余额弹框状态控制
        private bool showTransferBalanceModal = false;
        private bool showTransferConfirmModal = false;
        private bool transferSuccess = false;
        private bool isProcessingTransfer = false;
        private bool confirmTransferSuccess = false;

        // 回馈使用者弹出框状态控制
        private bool showReferralModal = false;
        
        // 账号激活确认弹出框状态控制
        private bool showActivationConfirmModal = false;
        private bool isProcessingActivationConfirm = false;
    }
}
