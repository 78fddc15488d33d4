/*
 * Stand-in for the maker's native video decoder library "galvinexcodec", which is not available
 * on these machines. It hands the work on to Debian's libavcodec (H.264 decoding) and libswscale
 * (conversion to BGRA with the colour matrix and range the caller asks for).
 * Build: gcc -shared -fPIC -O2 -o libgalvinexcodec.so galvinexcodec.c \
 *        $(pkg-config --cflags --libs libavcodec libswscale libavutil)
 */
#include <stdint.h>
#include <stdlib.h>
#include <libavcodec/avcodec.h>
#include <libswscale/swscale.h>
#include <libavutil/imgutils.h>

typedef struct {
    AVCodecContext *ctx;
    AVPacket *packet;
    AVFrame *frame, *next, *bgra;
    struct SwsContext *sws;
} gx_decoder;

int gx_version(void) { return 1; }

void *gx_create(void)
{
    const AVCodec *codec = avcodec_find_decoder(AV_CODEC_ID_H264);
    if (!codec) return NULL;
    gx_decoder *d = calloc(1, sizeof *d);
    d->ctx = avcodec_alloc_context3(codec);
    d->packet = av_packet_alloc();
    d->frame = av_frame_alloc();
    d->next = av_frame_alloc();
    d->bgra = av_frame_alloc();
    if (!d->ctx || !d->packet || !d->frame || !d->next || !d->bgra || avcodec_open2(d->ctx, codec, NULL) < 0) {
        avcodec_free_context(&d->ctx);
        av_packet_free(&d->packet);
        av_frame_free(&d->frame);
        av_frame_free(&d->next);
        av_frame_free(&d->bgra);
        free(d);
        return NULL;
    }
    return d;
}

/* 1: a picture came out, 0: none yet, negative: the decoder's error. */
int gx_decode(gx_decoder *d, const uint8_t *data, int length)
{
    d->packet->data = (uint8_t *)data;
    d->packet->size = length;
    int r = avcodec_send_packet(d->ctx, d->packet);
    if (r < 0) return r;
    int got = 0;
    /* A failed receive empties its frame, so pictures come out into next and move to frame. */
    while ((r = avcodec_receive_frame(d->ctx, d->next)) == 0) {
        av_frame_unref(d->frame);
        av_frame_move_ref(d->frame, d->next);
        got = 1;
    }
    return got ? 1 : (r == AVERROR(EAGAIN) || r == AVERROR_EOF ? 0 : r);
}

int gx_width(gx_decoder *d) { return d->frame->width; }
int gx_height(gx_decoder *d) { return d->frame->height; }

int gx_copy_bgra(gx_decoder *d, uint8_t *dst, int stride, int height, int matrix, int full_range)
{
    AVFrame *f = d->frame;
    if (!f->data[0] || height < f->height) return -1;
    d->sws = sws_getCachedContext(d->sws, f->width, f->height, f->format, f->width, f->height,
                                  AV_PIX_FMT_BGRA, SWS_BILINEAR, NULL, NULL, NULL);
    if (!d->sws) return -1;
    const int *coefficients = sws_getCoefficients(matrix == 1 ? SWS_CS_ITU709 : SWS_CS_ITU601);
    sws_setColorspaceDetails(d->sws, coefficients, full_range, coefficients, 1, 0, 1 << 16, 1 << 16);
    /* The converter writes whole SIMD blocks past a row's end, so it writes into a padded picture
     * that is then copied into dst row by row. */
    AVFrame *out = d->bgra;
    if (out->width != f->width || out->height != f->height) {
        av_frame_unref(out);
        out->format = AV_PIX_FMT_BGRA;
        out->width = f->width;
        out->height = f->height;
        if (av_frame_get_buffer(out, 64) < 0) return -1;
    }
    if (sws_scale(d->sws, (const uint8_t *const *)f->data, f->linesize, 0, f->height, out->data, out->linesize) != f->height)
        return -1;
    av_image_copy_plane(dst, stride, out->data[0], out->linesize[0], f->width * 4, f->height);
    return 0;
}

void gx_destroy(gx_decoder *d)
{
    sws_freeContext(d->sws);
    avcodec_free_context(&d->ctx);
    av_packet_free(&d->packet);
    av_frame_free(&d->frame);
    av_frame_free(&d->next);
    av_frame_free(&d->bgra);
    free(d);
}
