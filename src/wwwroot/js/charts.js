// Performance charts (Chart.js): the full chart of the performance page (window.performanceChart)
// and the small one on the dashboard (window.miniPerformanceChart). Data come as
// { labels, datasets: [cpu, memory, download, upload] } with CPU and memory on axis "y" (%) and
// the speeds on "y1" (MB/s); updates replace the series with
// { labels, cpuData, memoryData, downloadSpeedData, uploadSpeedData }.
(function () {
    'use strict';

    function createChart(canvasId, data, compact) {
        const canvas = document.getElementById(canvasId);
        if (!canvas || typeof Chart === 'undefined') return null;
        const existing = Chart.getChart(canvas);
        if (existing) existing.destroy();
        return new Chart(canvas, {
            type: 'line',
            data: {
                labels: data.labels,
                datasets: data.datasets.map((d) => Object.assign({ pointRadius: 0, borderWidth: 2 }, d))
            },
            options: {
                responsive: true,
                maintainAspectRatio: false,
                animation: false,
                interaction: { mode: 'index', intersect: false },
                plugins: { legend: { display: !compact } },
                scales: {
                    x: { display: !compact, ticks: { maxTicksLimit: 8 } },
                    y: { position: 'left', beginAtZero: true, suggestedMax: 100, display: !compact, title: { display: !compact, text: '%' } },
                    y1: { position: 'right', beginAtZero: true, display: !compact, grid: { drawOnChartArea: false }, title: { display: !compact, text: 'MB/s' } }
                }
            }
        });
    }

    // window.performanceChart starts out as the canvas of that id (named access on window), so
    // only real Chart objects count.
    const chartOf = (value) => (typeof Chart !== 'undefined' && value instanceof Chart ? value : null);

    // Returns the chart, or null once its canvas has left the page (the view was closed), so that
    // the next check on the C# side builds it anew.
    function updateChart(value, update) {
        const chart = chartOf(value);
        if (!chart) return null;
        if (!chart.canvas || !chart.canvas.isConnected) {
            chart.destroy();
            return null;
        }
        chart.data.labels = update.labels;
        [update.cpuData, update.memoryData, update.downloadSpeedData, update.uploadSpeedData].forEach((values, i) => {
            if (chart.data.datasets[i] && values) chart.data.datasets[i].data = values;
        });
        chart.update('none');
        return chart;
    }

    window.initializePerformanceChart = (canvasId, data) => {
        if (chartOf(window.performanceChart)) window.performanceChart.destroy();
        window.performanceChart = createChart(canvasId, data, false);
    };
    window.updatePerformanceChart = (update) => {
        window.performanceChart = updateChart(window.performanceChart, update);
    };
    window.initializeMiniPerformanceChart = (canvasId, data) => {
        if (chartOf(window.miniPerformanceChart)) window.miniPerformanceChart.destroy();
        window.miniPerformanceChart = createChart(canvasId, data, true);
    };
    window.updateMiniPerformanceChart = (update) => {
        window.miniPerformanceChart = updateChart(window.miniPerformanceChart, update);
    };
})();
